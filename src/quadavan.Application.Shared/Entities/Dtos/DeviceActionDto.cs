/*
 * Shapes for device actions and saved favourites. An action names a device type, its parent type
 * and a command, and applies them to device UIDs grouped by controller; the store variant adds
 * event statuses. The old favourite stores such actions under a site. The current favourite stores
 * listing filters, and FavouriteConfigDto pairs those filters with action items.
 */
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Groups device UIDs under the id of the controller they belong to.
    /// </summary>
    public class ControllerDeviceType
    {
        public int ControllerId { get; set; }
        public IList<string> DeviceUids { get; set; }
    }
    public class DeviceActionType
    {
        public DeviceType DeviceType { get; set; }
        public DeviceType ParentDeviceType { get; set; }
        public CommandAction DeviceAction { get; set; }
        public IList<ControllerDeviceType> ControllerDevices { get; set; }
    }

    /// <summary>
    /// Adds to the action the event statuses it is kept with.
    /// </summary>
    public class DeviceActionStoreType : DeviceActionType
    {
        public IList<EventCode> Statuses { get; set; }
    }

    public class CreateOrEditFavouriteOldDto : EntityDto<int?>
    {
        /// <summary>
        /// A name is checked only when it is given, and then it must be 1 to 100 characters.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        public DeviceType StoreType { get; set; }

        public int? SiteId { get; set; }
        public IList<DeviceActionStoreType> DeviceActionStoreTypes { get; set; }
    }

    public class CreateOrEditFavouriteDto : EntityDto<int?>
    {
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        /// <summary>
        /// This is a non-nullable enum, so it takes the enum's default value when it is not sent.
        /// </summary>
        public DeviceType DeviceTypeFilter { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
        public int? RegionId { get; set; }
    }

    public class FavouriteConfigDto
    {
        public int? ParentIdFilter { get; set; }

        public int? SiteIdFilter { get; set; }

        public int? RegionIdFilter { get; set; }

        public DeviceType DeviceTypeFilter { get; set; }

        public IList<StatusFilter> StatusFilters { get; set; }
        /// <summary>
        /// The only shape here that holds actions together with filters.
        /// </summary>
        public IList<DeviceControls.ActionItem> ActionItems { get; set; }
    }
}
