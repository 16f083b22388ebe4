/*
 * Lists the timezones assigned on one controller, each with its address, name, soft flag and usage
 * count.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignedTimezone
    {
        public int Address { get; set; }
        /// <summary>
        /// One int holds either a device key or a relay number.
        /// </summary>
        public int DeviceIdOrRelayNo { get; set; }
        public string Name { get; set; }
        public bool IsSoftTimezone { get; set; }
        public int UsageCount { get; set; }
    }

    public class ControllerTimezonesDto
    {
        public int ControllerId { get; set; }
        public List<AssignedTimezone> Timezones { get; set; }
    }

}
