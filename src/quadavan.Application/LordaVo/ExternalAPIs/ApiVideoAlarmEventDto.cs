/*
 * Carries a camera event pushed by an external client; PushAlarmEvent reads it, and leaves
 * Timestamp null to mean now.
 */
using System;

namespace quadavan.LordaVo.ExternalAPIs
{
    public class ApiVideoAlarmEventDto
    {
        public string CameraIdentity { get; set; }

        public string Description { get; set; }

        public DateTime? Timestamp { get; set; }

        public string EventType { get; set; } = "AlarmTriggered";
    }
}
