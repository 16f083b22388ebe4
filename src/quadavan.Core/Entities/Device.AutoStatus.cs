namespace quadavan.Entities
{
    public partial class Device
    {
        /// <summary>
        /// Whether the device's open alarms are listed among its statuses (DeviceStatusesAppService.GetDeviceStatus).
        /// </summary>
        public bool AutoStatus { get; set; }
    }
}
