using System.Collections.Generic;

namespace quadavan.DeviceControls.Dtos
{
    /// <summary>
    /// Targets several devices at once; a null Option means the default of 0.
    /// </summary>
    public class SendRetrieveDeviceConfigDto
    {
        /// <summary>
        /// list of device uid
        /// </summary>
        public IList<string> DevideUids { get; set; }
        /// <summary>
        /// 0 normal, 2: descriptors not read, 192 card not read
        /// default 0
        /// </summary>
        public int? Option { get; set; }
    }
}
