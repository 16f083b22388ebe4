/*
 * Data for an event email: optional tenant and region, event description, occurrence time and
 * extra information.
 */
using System;

namespace quadavan.ServiceCommon {
    public class EmailOnEventMsg {
        public int? TenantId { get; set; }
        public int? RegionId { get; set; }
        public string EventDescription { get; set; }
        public DateTime OccurredTime { get; set; }
        public string ExtraInfo { get; set; }
    }
}
