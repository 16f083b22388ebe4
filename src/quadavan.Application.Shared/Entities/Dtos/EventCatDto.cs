/*
 * Holds one event code's full handling settings: text, icon, priority, color, flashing and many
 * flags, plus the event codes in ResetList.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class EventCatDto : EntityDto
    {
        /// <summary>
        /// Typed as the EventCode enum, while HistoryLogDto keeps event codes as a plain int.
        /// </summary>
        public EventCode EventCode { get; set; }
        public string CustomText { get; set; }
        public string Icon { get; set; }
        public int Priority { get; set; }
        public bool AlarmMonitor { get; set; }
        public bool RespondeRequired { get; set; }
        public bool AckRequired { get; set; }
        public bool RestoralRequired { get; set; }
        public bool FollowUpAckRequired { get; set; }
        public bool RetainInStatus { get; set; }
        public bool PushNotification { get; set; }
        public bool RestoredType { get; set; }
        public bool LogToHistory { get; set; }
        public bool OutputToApi { get; set; }
        public bool EmailOnEvent { get; set; }
        public bool PriorityAlarmOverlay { get; set; }
        public int Color { get; set; }
        public bool Flashing { get; set; }
        /// <summary>
        /// Lists event codes, not full category objects.
        /// </summary>
        public IList<EventCode> ResetList { get; set; }

        public bool Selected { get; set; }
        public string EventText { get; set; }

        public string Data { get; set; }
        /// <summary>
        /// Non-nullable, unlike PersistentAlarm in EditDeviceEventsInput, so it is false when
        /// omitted.
        /// </summary>
        public bool PersistentAlarm { get; set; }

    }
}
