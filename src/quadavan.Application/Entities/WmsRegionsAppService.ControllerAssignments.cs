/*
 * Builds what a region's controller-assignment view needs for one region: the controllers mapped
 * to it, the devices already mapped to it, and the unmapped devices the caller may see. The
 * caller's permission filter is resolved first. Without full access, the caller's own device IDs
 * are also loaded. Then a controller join runs, and the region-mapped and unmapped device IDs are
 * each turned into serial lists in batches of 2000 IDs. A separate count query gives the total of
 * unmapped devices, and all results go into one RegionAssignedDeviceCountDto.
 */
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
using quadavan.Authorization;
using System.Linq.Dynamic.Core;
using Microsoft.CSharp;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        /// <summary>
        /// Callers need the Regions page permission. The edit permission is turned into the filter
        /// that limits which devices count as available.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Administration_Regions)]
        public async Task<RegionAssignedDeviceCountDto> GetForController(EntityDto input)
        {
            var userPermisInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var names = new List<string> { AppPermissions.Pages_Administration_Regions_Edit };
            var filter = userPermisInfo.getFilter(names);
            var devicesToFilteurNames = new List<string> { AppPermissions.Pages_Administration_Regions_Edit };
            // This filter is the one applied to both available-device queries and to the final
            // count.
            var devicesToFilteurfilter = userPermisInfo.getFilter(devicesToFilteurNames);
            HashSet<int>? userDevices = null;
            // userDevices stays null when the operator has full access. The later dereference is
            // guarded by the same check.
            if (!userPermisInfo.FullAccess)
            {
                // The device-ID lookup runs on the thread pool and is awaited before any query
                // below uses it.
                userDevices = await Task.Run(() => GetUserDevicesIds());
            }
            var res = new RegionAssignedDeviceCountDto { Result = new List<RegionControllerAssignedCount>(), AllAvailbleDevicesCount = 0 };
            // Joins the region with its WmsControllerMap map rows and keeps only rows whose
            // PrimaryId points at a Controller device. An unknown region ID yields an empty list,
            // not an error.
            var query = from r in _regionRepository.GetAll()
                        where r.Id == input.Id
                        from z1 in (_regionMapRepository.GetAll().Where(t => t.RegionId == r.Id && t.MapType == RegionMapType.WmsControllerMap))
                        join e in _deviceRepository.GetAll() on z1.PrimaryId equals e.Id
                        where e.Type == DeviceType.Controller
                        select new { z1, e };
            // AssignedRegionId carries the map row's own Id, not the region's or the device's.
            var List = await query.Select(z => new RegionControllerAssignedCount
            {
                AssignedRegionId = z.z1.Id,
                VendorDesc = z.e.Name
            }).ToListAsync();
            List<int> selectedRegionDeviceList = new List<int>();
            List<int> availableDeviceList = new List<int>();
            // Device map rows for this region, where PrimaryId holds the device ID.
            var t1 = await _regionMapRepository.GetAll().Where(f => f.RegionId == input.Id && f.MapType == RegionMapType.Device).Select(f => f.PrimaryId).ToListAsync();
            // Consumes the IDs in batches of 2000. With 4500 IDs the loop runs with 2000, 2000 and
            // 500, and it stops once the list is empty. A region with no mapped devices skips the
            // loop entirely.
            while (t1.Count > 0)
            {
                List<int> t2 = t1.Take(2000).ToList();
                t1 = t1.Skip(2000).ToList();
                // Only devices whose ID is in the current batch are read, untracked, so the ID
                // list inside each Contains condition never exceeds 2000 entries.
                var contxt = await _deviceRepository.GetAll().OrderBy(p => p.Id).Select(z => new
                {
                    SerialNo = z.SerialNumber,
                    DeviceId = z.Id,
                    PersistentlyStatus = z.LastModificationTime,
                    z.Region,
                    DeviceType = z.Type,
                    z.Name
                })
                    .AsNoTracking()
                    .Where(t => t2.Contains(t.DeviceId))
                    .ToListAsync();
                // Devices without a Region get an empty Region object instead of null.
                var temp = contxt.Select(z => new DeviceSync
                {
                    SerialNo = z.SerialNo,
                    DeviceId = z.DeviceId,
                    LastTransaction = z.PersistentlyStatus,
                    Region = z.Region ?? new Region(),
                    hasExecution = false,
                    DeviceType = z.DeviceType,
                    DeviceName = z.Name,
                });
                // Only each entry's DeviceSerial is kept. A map row whose device no longer exists
                // adds nothing.
                selectedRegionDeviceList.AddRange(temp.Select(z => z.DeviceSerial).ToList());
            }
            // Available devices have a type ordinal no higher than Region, pass the
            // edit-permission filter, and are not mapped as a device to any region at all, not
            // just this one.
            var tAvailable = await _deviceRepository.GetAll().Where(d => (int)d.Type <= (int)DeviceType.Region)
                .Where(devicesToFilteurfilter)
                .Where(d => !_regionMapRepository.GetAll().Any(t => t.MapType == RegionMapType.Device && t.PrimaryId == d.Id))
                .Select(f => f.Id).ToListAsync();
            // Same 2000-ID batching as above, applied to the available IDs.
            while (tAvailable.Count > 0)
            {
                List<int> t2available = tAvailable.Take(2000).ToList();
                tAvailable = tAvailable.Skip(2000).ToList();

                var contxt = await _deviceRepository.GetAll().OrderBy(p => p.Id).Select(z => new
                {
                    SerialNo = z.SerialNumber,
                    DeviceId = z.Id,
                    PersistentlyStatus = z.LastModificationTime,
                    z.Region,
                    DeviceType = z.Type,
                    z.Name
                })
                    .AsNoTracking()
                    .Where(t => t2available.Contains(t.DeviceId))
                    .ToListAsync();

                var availableDeviceListTemp = contxt.Select(z => new DeviceSync
                {
                    SerialNo = z.SerialNo,
                    DeviceId = z.DeviceId,
                    LastTransaction = z.PersistentlyStatus,
                    Region = z.Region ?? new Region(),
                    hasExecution = false,
                    DeviceType = z.DeviceType,
                    DeviceName = z.Name
                }).ToList();
                // Without full access, each batch is also narrowed in memory to the user's own devices.
                if (!userPermisInfo.FullAccess)
                {
                    availableDeviceListTemp = availableDeviceListTemp.Where(p => userDevices!.Contains(p.DeviceId)).ToList();
                }
                // Only serials of devices that survived the permission narrowing are added.
                availableDeviceList.AddRange(availableDeviceListTemp.Select(z => z.DeviceSerial));
            }
            // The count repeats the three conditions from the available-ID query but not the
            // user-device narrowing. Without full access it can therefore be larger than the number of
            // entries in availableIdList.
            var availabelDevicesIds = await _deviceRepository.GetAll().Where(d => (int)d.Type <= (int)DeviceType.Region)
                .Where(devicesToFilteurfilter)
                .Where(d => !_regionMapRepository.GetAll().Any(t => t.MapType == RegionMapType.Device && t.PrimaryId == d.Id)).CountAsync();
            // The controllers, the unmapped-device total and both serial lists are set only after
            // every query has finished.
            res.Result = List;
            res.AllAvailbleDevicesCount = availabelDevicesIds;
            res.selectedIdList = selectedRegionDeviceList;
            res.availableIdList = availableDeviceList;
            return res;
        }
    }
}
