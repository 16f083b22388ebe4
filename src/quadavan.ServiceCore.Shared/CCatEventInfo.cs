/*
 * Holds the settings of one event code as plain properties. These are display texts and an icon,
 * priority and colour, boolean handling switches such as alarm, acknowledgement, restoral, history
 * and notification flags, and ResetList, a list of further event codes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace quadavan.ServiceCore.Shared {
    public class CCatEventInfo {
        public EventCode EventCode { get; set; }
        public string CustomText { get; set; }
        public string DisplayFormatResx { get; set; }
        public string Icon { get; set; }
        public int Priority { get; set; }
        public bool AlarmEvent { get; set; }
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
        public bool PersistentAlarm { get; set; }
        public int Color { get; set; }
        public bool Flashing { get; set; }
        public bool StatusFilter { get; set; }
        public IList<EventCode> ResetList { get; set; }
        /// <summary>
        /// JsonIgnore keeps UpdateStatusRequired out of System.Text.Json serialization in both
        /// directions, so its value stays on the in-memory object only.
        /// </summary>
        [JsonIgnore]
        public bool UpdateStatusRequired { get; set; }
    }
}
