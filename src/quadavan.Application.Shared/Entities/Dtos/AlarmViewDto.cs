using System;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AlarmViewDto : EntityDto
    {
        /// <summary>
        /// alarm status, index=1
        /// </summary>
        public AlarmState AlarmState { get; set; }
        /// <summary>
        /// log no, when acking, copy back to comms engine
        /// index=25
        /// </summary>
        public EventCode EventCode { get; set; }
        /// <summary>
        /// creation time by local time of server
        /// </summary>
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// device time from controller, local time of controller site
        /// </summary>
        public DateTime? DeviceTime { get; set; }
        /// <summary>
        /// device type, index=87
        /// </summary>
        public DeviceType DeviceType { get; set; }
        /// <summary>
        /// alarm description, txt
        /// </summary>
        public string AlarmDescription { get; set; }
        /// <summary>
        /// priority, index=3
        /// </summary>
        public short Priority { get; set; }
        /// <summary>
        /// copy from LogId, index=26
        /// </summary>
        public string AlarmUid { get; set; }
        /// <summary>
        /// color, only use for grid display
        /// </summary>
        public int Color { get; set; }

        public bool Selected { get; set; }

        /// <summary>
        /// device display name, extara field
        /// </summary>
        public string ControllerName { get; set; }

        /// <summary>
        ///  priority as alarm overlay display treatment,  extara field
        /// </summary>
        public bool PriorityAlarmOverlay { get; set; }

        public bool Uncheck { get; set; }
    }
}
