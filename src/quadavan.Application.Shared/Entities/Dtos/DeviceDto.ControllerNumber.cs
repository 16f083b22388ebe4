namespace quadavan.Entities.Dtos
{
    public partial class DeviceDto
    {
        /// <summary>
        /// In a site's controller list: how many relays of the controller's smart switch and valves of its
        /// irrigation board are on.
        /// </summary>
        public int ControllerNumber { get; set; }
    }
}
