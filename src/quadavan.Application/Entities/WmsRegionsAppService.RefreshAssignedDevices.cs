/*
 * Reconciles a region's device assignments with a selection. Device ids already mapped to the
 * region _regionId are compared with _selectedList. The difference becomes add and remove entries,
 * which are passed with the region's name and notes to AddOrRemoveDevicesBackground on the same
 * context.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
	public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        private async Task RefreshAssignedDevicesBackground()
        {
            // The context is disposed when this block ends, so the awaited call at the end must
            // finish using it first.
            using (var context = quadavanServiceDbContext.CreateDbContext())
            {
                // A missing region yields null here, and building the update below would then
                // throw.
                var wmsRegion = await context.Regions.FirstOrDefaultAsync(x => x.Id == _regionId);
                // Only device maps whose device type is below Display and is not KVM are compared,
                // so other kinds mapped to the region are left untouched.
                var currentAssignedDevices = await (from map in context.RegionMaps
                                                    join dev in context.Devices on map.PrimaryId equals dev.Id
                                                    where map.MapType == RegionMapType.Device && dev.Type < DeviceType.Display && dev.Type != DeviceType.KVM
                                                        && map.RegionId == _regionId
                                                    select map.PrimaryId).ToListAsync();
                List<DeviceRegionnUpdateDto> rds = new List<DeviceRegionnUpdateDto>();
                // For example, current {1, 2} and selection {2, 3} give remove 1 here and add 3
                // below, while 2 is unchanged.
                foreach (var item in currentAssignedDevices)
                {
                    if (!_selectedList.Contains(item))
                    {
                        rds.Add(new DeviceRegionnUpdateDto { DeviceId = item, AddOrRemove = false });
                    }
                }

                foreach (var item in _selectedList)
                {
                    if (!currentAssignedDevices.Contains(item))
                    {
                        rds.Add(new DeviceRegionnUpdateDto { DeviceId = item, AddOrRemove = true });
                    }
                }
                // The region and site lists are left empty here.
                UpdateDeviceAssignedsDto updateDeviceAssignedsDto = new UpdateDeviceAssignedsDto
                {
                    Id = wmsRegion.Id,
                    Name = wmsRegion.Name,
                    Notes = wmsRegion.Notes,
                    DeviceRegionnUpdateDtos = rds,
                    AssignedRegionIds = new List<int>(),
                    AssignedSiteIds = new List<int>()
                };
                await AddOrRemoveDevicesBackground(updateDeviceAssignedsDto, wmsRegion, context, RegionMapType.Device);
            }
        }
    }
}
