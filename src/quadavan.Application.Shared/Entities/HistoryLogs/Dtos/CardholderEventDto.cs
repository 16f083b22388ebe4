using System;

namespace quadavan.Entities.HistoryLogs.Dtos
{
    /// <summary>
    /// DeviceTime comes from the device's own clock and carries no server-side offset.
    /// </summary>
    public class CardholderEventDto
    {
        /// <summary>
        /// The time the event happened in the device
        /// </summary>
        public DateTime DeviceTime { get; set; }

        /// <summary>
        /// Name of the site the door is in - from DeviceName LEFT 22 characters
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// From the DeviceName
        /// </summary>
        public string ControllerInfo { get; set; }

        /// <summary>
        /// The description of the event
        /// </summary>
        public string EventDescription { get; set; }
    }
}
