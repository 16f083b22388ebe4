namespace quadavan.Entities.Dtos
{
    public partial class DeviceControlDto
    {
        /// <summary>
        /// The control list's panel mode, HT and alarm modes (ServerHTMode/ServerAlarmMode as numbers)
        /// and the device's state.
        /// </summary>
        public int PanelMode { get; set; }
        public int HTMode { get; set; }
        public int AlarmMode { get; set; }
        public DeviceStatuses State { get; set; }
    }
}
