/*
 * Read shapes for favourites. The old shape carries stored device actions under a site. The
 * current shape carries the saved filters together with site and region names. DeviceActionDto
 * wraps a list of device actions.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;
using quadavan.DeviceControls;

namespace quadavan.Entities.Dtos
{
    public class FavouriteForViewOldDto : EntityDto
    {
        public string Name { get; set; }
        public int? SiteId { get; set; }
        /// <summary>
        /// Holds the store variant of the action, so each entry also carries its event statuses.
        /// </summary>
        public IList<DeviceActionStoreType> DeviceActionTypes { get; set; }
    }

    public class DeviceActionDto
    {
        public IList<DeviceActionType> DeviceActionTypes { get; set; }
    }

    public class FavouriteForViewDto : EntityDto
    {
        public string Name { get; set; }

        public int? ParentId { get; set; }

        public int? SiteId { get; set; }
        public string SiteName { get; set; }
 
        public int? RegionId { get; set; }

        public string RegionName { get; set; } 

        public DeviceType DeviceType { get; set; }
        /// <summary>
        /// These are the same StatusFilter pairs that the edit and listing inputs take.
        /// </summary>
        public IList<StatusFilter> StatusFilters { get; set; }
    }
}
