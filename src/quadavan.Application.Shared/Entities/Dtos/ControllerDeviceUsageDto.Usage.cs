using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// One controller that a schedule (timezone or holiday) is linked to, as
    /// WmsTimezonesAppService.ControllerDeviceUsageByTimezone lists it.
    /// </summary>
    public partial class ControllerDeviceUsageDto
    {
        public string DisplayType { get; set; }

        public string ControllerName { get; set; }

        public DeviceType DeviceType { get; set; }

        public string DeviceName { get; set; }

        public string Summary { get; set; }

        public int RegionId { get; set; }

        public int ControllerId { get; set; }

        public bool IsGranted { get; set; }

        public int? ModelType { get; set; }

        public string ModelTypeName { get; set; }

        public string AllDescription { get; set; }
    }
}
