/*
 * Carries optional per-event settings for one device, along with a custom text.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public  class EditDeviceEventsInput
    {
        public int DeviceId { get; set; }
        public string CustomText { get; set; }
        /// <summary>
        /// These are nullable, so a null stays distinct from 0 or false for any setting the caller
        /// did not send.
        /// </summary>
        public int? Priority { get; set; }
        public bool? AlarmMonitor{ get; set; }
        public bool? OutputToApi { get; set; }
        public bool? EmailOnEvent { get; set; }
        public bool? PriorityAlarmOverlay { get; set; }
        public bool? PersistentAlarm { get; set; }

    }
}
