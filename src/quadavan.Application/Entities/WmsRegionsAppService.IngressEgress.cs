using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The ingress/egress device lists of a region and the unassign jobs that WmsRegionsAppService.4.cs calls
    /// (WmsRegionsAppService.5.cs, left out of the build, has them over another data model), on the device
    /// and region map tables: a device is an ingress (egress) device of a region when a region map of type
    /// Ingress (Egress) links them, as AssignedRegionDevicesBackground writes it.
    /// </summary>
    public partial class WmsRegionsAppService
    {
        private static RegionMapType IngressEgressMapType(DeviceType deviceType)
        {
            return deviceType == DeviceType.Egress ? RegionMapType.Egress : RegionMapType.Ingress;
        }

        private IQueryable<int> IngressEgressMappedDeviceIds(ListCommonInput input)
        {
            var mapType = IngressEgressMapType(input.DeviceType);
            var regionId = input.RegionId ?? input.Id;
            return _regionMapRepository.GetAll()
                .Where(m => m.MapType == mapType && m.RegionId == regionId)
                .Select(m => m.PrimaryId);
        }

        private static IQueryable<DeviceDto> ToDeviceDto(IQueryable<Device> devices)
        {
            return devices.Select(device => new DeviceDto
            {
                Id = device.Id,
                ParentId = device.ParentId,
                Type = device.Type,
                Name = device.Name,
                Address = device.Address,
                DeviceUid = device.DeviceUid,
                RegionId = device.RegionId,
                SiteId = device.SiteId,
                SiteName = device.Site.Name,
                RegionName = device.Region.Name
            });
        }

        private async Task<IQueryable<DeviceDto>> GetAllIngressEgressDevicesAssignedQuery(ListCommonInput input)
        {
            var mapped = IngressEgressMappedDeviceIds(input);
            return ToDeviceDto((await PrepareIngreeEgressDevicesQuery(input)).Where(x => mapped.Contains(x.Id)));
        }

        private async Task<IQueryable<DeviceDto>> GetAllIngressEgressDevicesUnassignedQuery(ListCommonInput input)
        {
            var mapped = IngressEgressMappedDeviceIds(input);
            return ToDeviceDto((await PrepareIngreeEgressDevicesQuery(input)).Where(x => !mapped.Contains(x.Id)));
        }

        private async Task<IList<int>> GetAllIngressEgressDevicesAssignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var query = (await GetAllIngressEgressDevicesAssignedQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return (await query.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }

        private async Task<IList<int>> GetAllIngressEgressDevicesUnassignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var query = (await GetAllIngressEgressDevicesUnassignedQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return (await query.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }

        private Task AssignedIngressDevicesBackground()
        {
            return AssignedRegionDevicesBackground(RegionMapType.Ingress);
        }

        private Task AssignedEgressDevicesBackground()
        {
            return AssignedRegionDevicesBackground(RegionMapType.Egress);
        }

        private async Task<bool> UnassignIngressSelectedItems(int recordId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(() => UnassignedRegionDevicesBackground(RegionMapType.Ingress), CancellationToken.None);
            };
            _regionId = recordId;
            await PrepareSelectedList(DeviceType.Ingress);
            return true;
        }

        private async Task<bool> UnassignEgressSelectedItems(int recordId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(() => UnassignedRegionDevicesBackground(RegionMapType.Egress), CancellationToken.None);
            };
            _regionId = recordId;
            await PrepareSelectedList(DeviceType.Egress);
            return true;
        }

        private Task UnassignedDevicesBackground()
        {
            return UnassignedRegionDevicesBackground(RegionMapType.DeviceRegion);
        }

        /// <summary>
        /// Takes the selected devices out of the region (_regionId) for the map type, the counterpart of
        /// AssignedRegionDevicesBackground.
        /// </summary>
        private async Task UnassignedRegionDevicesBackground(RegionMapType regionMapType)
        {
            using (var db = quadavan.Services.quadavanServiceDbContext.CreateDbContext())
            {
                var region = await db.Regions.FirstOrDefaultAsync(x => x.Id == _regionId);
                if (region != null)
                {
                    foreach (var deviceId in _selectedList)
                    {
                        await RemoveDeviceFromRegionBackground(_regionId, deviceId, db, regionMapType);
                    }
                }
            }
        }
    }
}
