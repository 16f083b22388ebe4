/*
 * Lists a controller's timezones: ControllerTimezonesDto pairs one ControllerId with
 * AssignedTimezone rows, each joining timezone fields, device fields, a usage count and an
 * Assigned flag.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignedTimezone
    {
        public int Address { get; set; }

        public int DeviceIdOrRelayNo { get; set; }

        public string Name { get; set; }
        public bool IsSoftTimezone { get; set; }

        public int UsageCount { get; set; }

        public int TzId { get; set; }
        public int DevId { get; set; }
        public int? DevAddr { get; set; }
        public string DevName { get; set; }
        public bool Assigned { get; set; }
    }

    public class ControllerTimezonesDto
    {
        public int ControllerId { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public List<AssignedTimezone> Timezones { get; set; }
    }
}
