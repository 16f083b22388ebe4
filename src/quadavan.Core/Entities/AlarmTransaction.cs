/*
 * Maps the UmsAlarmTransaction table: entries recorded against an AlarmHeader, each with event
 * code, priority, colour, device type and description. It has no TenantId of its own; its tenant
 * is the header's.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    [Table("UmsAlarmTransaction")]
    public class AlarmTransaction : Entity, IHasCreationTime
    {
        public int AlarmHeaderId { get; set; }

        [ForeignKey(nameof(AlarmHeaderId))]
        public AlarmHeader AlarmHeader { get; set; }

        public DateTime CreationTime { get; set; }

        public EventCode EventCode { get; set; }

        public int AlarmIndex { get; set; }

        public short Priority { get; set; }

        public int Color { get; set; }

        public string AlarmDescription { get; set; }

        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Null when no device time is recorded; CreationTime is the row's own time.
        /// </summary>
        public DateTime? DeviceTime { get; set; }

        public bool PriorityAlarmOverlay { get; set; }
    }
}
