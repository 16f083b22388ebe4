using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Mirrors the information that is in the DashboardSettings class, on the back end.
    /// </summary>
    public class OperatorSetttingsDto
    {
        // As per backend definition
        public bool HideQuickStartGuide { get; set; }
        public AlarmSound AlarmSoundPreference { get; set; }
        /// <summary>
        /// Non-nullable int, so an unset timeout reads as 0.
        /// </summary>
        public int AlarmSnoozeTimeout { get; set; }
        public bool DisableOverrideAlarm { get; set; }
        /// <summary>
        /// Non-nullable, so 0 arrives when no default map is sent.
        /// </summary>
        public int DefaultMapId { get; set; }
        public string AuthenticationSource { get; set;}
        public bool SystemAllowViewPin { get; set;}
    }
}
