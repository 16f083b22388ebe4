using System.Collections.Generic;
using System.Linq;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// The listed panel and lift floors of a parent that have no site of their own take the
        /// parent's site (saved with the unit of work), so that the site-filtered lists show them with
        /// their parent. Nothing is done when floors are left out of the list, the parent has no
        /// site, or the operator may not see the parent's site.
        /// </summary>
        private void HandleFloorSite(Device parent, int userId, bool excludeLiftFloorNPanelFloor, IQueryable<DeviceDto> devices, List<string> fields)
        {
            if (excludeLiftFloorNPanelFloor || parent.SiteId == null || (CheckAccessibleSitesCount > 0 && !AccessibleSiteIds.Contains(parent.SiteId)))
            {
                return;
            }

            var floorIds = devices
                .Where(d => d.SiteId == null && (d.Type == DeviceType.PanelFloor || d.Type == DeviceType.LiftFloor))
                .Select(d => d.Id)
                .ToList();
            foreach (var floor in _deviceRepository.GetAll().Where(x => floorIds.Contains(x.Id)).ToList())
            {
                floor.SiteId = parent.SiteId;
            }
        }
    }
}
