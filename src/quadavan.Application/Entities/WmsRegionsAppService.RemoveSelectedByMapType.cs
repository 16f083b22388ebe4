/*
 * Takes the devices selected in `_selectedList` and builds an update for the region given by
 * `_regionId`, for one map type. It reads the region and its matching region-map rows in a fresh
 * database context, flags each matching device with `AddOrRemove` false, and passes the result to
 * `AddOrRemoveDevicesBackground`. Both fields must be set before the call.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using Castle.DynamicProxy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Authorization.Users;



namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        public async Task AddOrRemoveDevice(RegionMapType regionMapType)
        {
            // `AddOrRemoveDevicesBackground` is awaited inside this block, so the context it
            // receives stays open until it finishes.
            using (var _context = quadavanServiceDbContext.CreateDbContext())
            {
                var item = await _context.Regions.FirstOrDefaultAsync(x => x.Id == _regionId);
                // If no region has `_regionId`, the method returns without any change or error.
                if (item is not null)
                {
                    // The inner join with `Devices` drops maps whose `PrimaryId` has no device
                    // row, and selected ids with no map of this type are ignored.
                    var assignedDevices = await (from map in _context.RegionMaps
                                                 join dev in _context.Devices on map.PrimaryId equals dev.Id
                                                 where (int)map.MapType == (int)regionMapType
                       && map.RegionId == _regionId
                       && _selectedList.Contains(map.PrimaryId)
                                                 select new DeviceRegionnUpdateDto()
                                                 {
                                                     DeviceId = map.PrimaryId,
                                                     AddOrRemove = false
                                                 }
                    ).ToListAsync();

                    var input = new UpdateDeviceAssignedsDto()
                    {
                        Id = item.Id,
                        Name = item.Name,
                        Notes = item.Notes,
                        DeviceRegionnUpdateDtos = assignedDevices,
                        AssignedRegionIds = new List<int>(),
                        AssignedSiteIds = new List<int>(),
                    };
                    await AddOrRemoveDevicesBackground(input, item, _context, regionMapType);
                }
            }
        }
    }
}
