using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// How an event code of a device (DeviceId) is handled: alarm, priority, colour, history, ...
    /// </summary>
    [Table("UmsEventCategory")]
    public class EventCategory : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int DeviceId { get; set; }

        public EventCode EventCode { get; set; }

        public string CustomText { get; set; }

        public int Priority { get; set; }

        public int Color { get; set; }

        public string Icon { get; set; }

        public bool Flashing { get; set; }

        public bool AlarmMonitor { get; set; }

        public bool AckRequired { get; set; }

        public bool FollowUpAckRequired { get; set; }

        public bool RestoralRequired { get; set; }

        public bool RespondeRequired { get; set; }

        /// <summary>
        /// Seconds an operator has to confirm the alarm.
        /// </summary>
        public int ConfirmationTimer { get; set; }

        public bool RestoredType { get; set; }

        public bool RetainInStatus { get; set; }

        public bool LogToHistory { get; set; }

        public bool EmailOnEvent { get; set; }

        public bool PushNotification { get; set; }

        public bool OutputToApi { get; set; }

        public bool PriorityAlarmOverlay { get; set; }

        public bool PersistentAlarm { get; set; }

        /// <summary>
        /// Comma separated event codes that reset the alarm.
        /// </summary>
        public string ResetList { get; set; }
    }
}
