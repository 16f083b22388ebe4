/*
 * Event email payload: optional tenant and region ids, required description, occurrence time,
 * optional extra text.
 */
using System;

namespace quadavan.ServiceCore.Shared
{
    public class EmailOnEventMsg
    {
        public int? TenantId { get; set; }
        public int? RegionId { get; set; }
        public string EventDescription { get; set; } = null!;
        public DateTime OccurredTime { get; set; }
        public string? ExtraInfo { get; set; }
    }
}
