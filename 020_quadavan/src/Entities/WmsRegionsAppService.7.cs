using AutoMapper;
using AutoMapper.QueryableExtensions;
using EntityDto = Abp.Application.Services.Dto.EntityDto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceDistribution;
using System.Linq.Dynamic.Core;
using Microsoft.CSharp;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        /// <summary>
        /// Returns the region's controller assignments, the devices mapped to it, and the devices
        /// not mapped to any region that this user may see. An unknown region ID gives empty lists,
        /// but the available devices are still filled.
        /// </summary>
        [AbpAuthorize(quadavanPermissions.Pages_Tenant_WMS_Regions)]
        public async Task<RegionAssignedDeviceCountDto> GetForController(EntityDto input)
        {
            var userPermisInfo = await Model._pageInfoReader.RetrievePagePermissionsInfo();
            var names = new List<string> { quadavanPermissions.Pages_Tenant_WMS_Regions_AssignControllers };
            var filter = userPermisInfo.getFilter(names);
            var devicesToFilteurNames = new List<string> { quadavanPermissions.Pages_Tenant_WMS_Regions_AssignControllers_Devices };
            var devicesToFilteurfilter = userPermisInfo.getFilter(devicesToFilteurNames);
            HashSet<int>? userDevices = null;
            // userDevices stays null unless DeviceOptions is ByMapping. The later dereference is
            // guarded by the same check.
            if (userPermisInfo.DeviceOptions == ePortalDataFilters.ByMapping)
            {
                userDevices = await Task.Run(() => GetUserDevicesIds());
            }
            var res = new RegionAssignedDeviceCountDto { Result = new List<RegionControllerAssignedCount>(), AllAvailbleDevicesCount = 0 };
            // Gives one row per controller assignment of the region, and only for controllers
            // whose AppCode is "wms".
            var query = from r in Model.wmsContext.OvRegions
                        where r.RegionId == input.Id
                        from z1 in (Model.abpdb.OvControllerRegions.Where(t => t.RegionId == r.RegionId))
                        join e in Model.abpdb.OvController on z1.ControllerId equals e.ControllerId
                        where e.AppCode == "wms"
                        select new { z1, e };
            var List = await query.Select(z => new RegionControllerAssignedCount
            {
                AssignedRegionId = z.z1.AssignedRegionId,
                VendorDesc = z.e.ControllerName
            }).ToListAsync();
            List<int> selectedRegionDeviceList = new List<int>();
            List<int> availableDeviceList = new List<int>();
            var t1 = await Model.wmsContext.OvRegionDevicesMapping.Where(f => f.RegionId == input.Id).Select(f => f.DeviceId).ToListAsync();
            // Works in batches of 2000 IDs so each Contains query sends a bounded IN list. For
            // example, 4500 IDs run three queries of 2000, 2000 and 500. When nothing is mapped,
            // the loop and its queries are skipped.
            while (t1.Count > 0)
            {
                List<int> t2 = t1.Take(2000).ToList();
                t1 = t1.Skip(2000).ToList();
                var contxt = await Model.wmsContext.OvDevices.OrderBy(p => p.DeviceId).Select(z => new
                {
                    z.SerialNo,
                    z.DeviceId,
                    z.PersistentlyStatus,
                    z.Region,
                    z.DeviceType,
                    z.Name
                })
                    .AsNoTracking()
                    .Where(t => t2.Contains(t.DeviceId))
                    .ToListAsync();
                // A device with no Region gets an empty OvRegions, so the mapping never sees null.
                var temp = contxt.Select(z => new DeviceSync
                {
                    SerialNo = z.SerialNo,
                    DeviceId = z.DeviceId,
                    LastTransaction = z.PersistentlyStatus.ToLogTime(this.GlobalSetting.Tenant.CurrentTimeZone),
                    Region = z.Region ?? new OvRegions(),
                    hasExecution = false,
                    DeviceType = z.DeviceType,
                    DeviceName = z.Name,
                });
                selectedRegionDeviceList.AddRange(temp.Select(z => z.DeviceSerial).ToList());
            }
            // A device is available when its type is in AllDeviceTypesFlags, it passes the device
            // permission filter, and it has no mapping to any region at all.
            var tAvailable = await Model.wmsContext.OvDevices.Where(d => wmsConstants.AllDeviceTypesFlags.Contains(d.DeviceType))
                .Where(devicesToFilteurfilter)
                .Where(d => !Model.abpdb.OvRegionDevicesMapping.Any(t => t.DeviceId == d.DeviceId))
                .Select(f => f.DeviceId).ToListAsync();
            while (tAvailable.Count > 0)
            {
                List<int> t2available = tAvailable.Take(2000).ToList();
                tAvailable = tAvailable.Skip(2000).ToList();

                var contxt = await Model.abpdb.OvDevices.OrderBy(p => p.DeviceId).Select(z => new
                {
                    z.SerialNo,
                    z.DeviceId,
                    z.PersistentlyStatus,
                    z.Region,
                    z.DeviceType,
                    z.OVRegionDevicesMapping,
                    z.Name
                })
                    .AsNoTracking()
                    .Where(t => t2available.Contains(t.DeviceId))
                    .ToListAsync();

                var availableDeviceListTemp = contxt.Select(z => new DeviceSync
                {
                    SerialNo = z.SerialNo,
                    DeviceId = z.DeviceId,
                    LastTransaction = z.PersistentlyStatus.ToLogTime(this.GlobalSetting.Tenant.CurrentTimeZone),
                    Region = z.Region ?? new OvRegions(),
                    hasExecution = false,
                    DeviceType = z.DeviceType,
                    DeviceName = z.Name
                }).ToList();
                // With ByMapping, each batch is also narrowed in memory to the user's own devices.
                if (userPermisInfo.DeviceOptions == ePortalDataFilters.ByMapping)
                {
                    availableDeviceListTemp = availableDeviceListTemp.Where(p => userDevices!.Contains(p.DeviceId)).ToList();
                }
                availableDeviceList.AddRange(availableDeviceListTemp.Select(z => z.DeviceSerial));
            }
            // The count repeats the three conditions from the available-ID query but not the
            // user-device narrowing. Under ByMapping it can therefore be larger than the number of
            // entries in availableIdList.
            var availabelDevicesIds = await Model.abpdb.OvDevices.Where(d => wmsConstants.AllDeviceTypesFlags.Contains(d.DeviceType))
                .Where(devicesToFilteurfilter)
                .Where(d => !Model.abpdb.OvRegionDevicesMapping.Any(t => t.DeviceId == d.DeviceId)).CountAsync();
            res.Result = List;
            res.AllAvailbleDevicesCount = availabelDevicesIds;
            res.selectedIdList = selectedRegionDeviceList;
            res.availableIdList = availableDeviceList;
            return res;
        }
    }
}
