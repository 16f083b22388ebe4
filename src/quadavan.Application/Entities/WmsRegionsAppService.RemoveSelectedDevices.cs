/*
 * Loads the region whose id is in _regionId and collects its device map entries for devices in
 * _selectedList that pass a device-type filter. It passes those entries, each flagged with
 * AddOrRemove false, to AddOrRemoveDevicesBackground together with the region's id, name and
 * notes. _regionId and _selectedList are read from instance state rather than passed in, so they
 * must hold values before the call.
 */
using Abp.Extensions;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using Abp.Domain.Repositories;
using Abp.AutoMapper;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Authorization.Users;
using Abp.Runtime.Session;
using System;
using quadavan.ServiceCore.Shared;
using Abp.Timing;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        public async Task AddOrRemoveMapToRegionDevices()
        {


                // Because of using var, the context is disposed only when the method ends, so it
                // stays open through the awaited background call.
                using var context = quadavan.Services.quadavanServiceDbContext.CreateDbContext();

                var region = await context.Regions
                    .FirstOrDefaultAsync(x => x.Id == _regionId);

                // An unknown region id makes the method do nothing, with no error raised.
                if (region != null)
                {
                // The inner join keeps only map rows whose PrimaryId matches an existing device,
                // so a selected id whose device has type 9, or type 95 or higher, is dropped.
                var deviceRegionUpdateDtos = await context.RegionMaps.
                Join(context.Devices, map => map.PrimaryId, dev => dev.Id, (map, dev) => new { map, dev }).
                Where(ir => ir.map.MapType == RegionMapType.Device && (int)ir.dev.Type < 95 && (int)ir.dev.Type != 9 && ir.map.RegionId == _regionId && _selectedList.Contains(ir.map.PrimaryId)).
                Select(ir => new DeviceRegionnUpdateDto { DeviceId = ir.map.PrimaryId, AddOrRemove = false }).
                ToListAsync();

                // The assigned region and site id lists are sent empty.
                var input = new UpdateDeviceAssignedsDto
                {
                    Id = region.Id,
                    Name = region.Name,
                    Notes = region.Notes,
                    DeviceRegionnUpdateDtos = deviceRegionUpdateDtos,
                    AssignedRegionIds = new List<int>(),
                    AssignedSiteIds = new List<int>()
                };
                // The same context and the tracked region entity go to the helper, so its work
                // runs in this context's scope.
                await AddOrRemoveDevicesBackground(input, region, context, RegionMapType.Device);
            }
            
        }
    }
}
