namespace quadavan.Entities.Dtos
{
    public partial class UmsDeviceConfigCommon
    {
        /// <summary>
        /// The free address slot's controller (or ZBC module) as listed, and the uid a device there gets.
        /// </summary>
        public string ControllerName { get; set; }

        public string DeviceUid { get; set; }
    }
}
