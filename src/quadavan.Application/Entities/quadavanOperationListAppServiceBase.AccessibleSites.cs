using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The devices an operator may list: those of the operator's regions (all of them with full
    /// access), and the sites those devices stand on.
    /// </summary>
    public abstract partial class quadavanOperationListAppServiceBase<TView>
    {
        /// <summary>
        /// The sites of the devices the operator may see, filled by GetAccessibleDevices; empty when
        /// the operator has full access (no site restriction).
        /// </summary>
        protected List<int?> AccessibleSiteIds { get; private set; } = new List<int?>();

        protected int CheckAccessibleSitesCount => AccessibleSiteIds.Count;

        /// <summary>
        /// Devices of the given type (every type for Unknown; for a region's Ingress or Egress list,
        /// the ingress/egress device types the service matched) that lie in no region or in one of
        /// the operator's regions.
        /// </summary>
        protected async Task<IQueryable<Device>> GetAccessibleDevices(DeviceType deviceType)
        {
            var regionIds = await GetRegionIdsFilterAsync();
            var ingressEgress = deviceType == DeviceType.Ingress || deviceType == DeviceType.Egress;
            var devices = _deviceRepository.GetAll()
                .WhereIf(deviceType != DeviceType.Unknown && !ingressEgress, d => d.Type == deviceType)
                .WhereIf(ingressEgress, d => _matchedIngressEgressDeviceTypes.Contains(d.Type))
                .WhereIf(regionIds != null, d => d.RegionId == null || regionIds.Contains(d.RegionId.Value));

            AccessibleSiteIds = regionIds == null
                ? new List<int?>()
                : await devices.Where(d => d.SiteId != null).Select(d => d.SiteId).Distinct().ToListAsync();

            return devices;
        }
    }
}
