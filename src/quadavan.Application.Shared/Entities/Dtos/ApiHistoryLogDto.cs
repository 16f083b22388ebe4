/*
 * Describes one history log entry for API output; compared with HistoryLogDto it lacks the
 * preformatted time texts and the cardholder and camera members.
 */
using System;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ApiHistoryLogDto : EntityDto
    {
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// Nullable, so an entry may carry no device-side time.
        /// </summary>
        public DateTime? DeviceTime { get; set; }
        public int? DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        public int EventCode { get; set; }
        public DeviceType DeviceType { get; set; }
        public string EventDescription { get; set; }
        public string EventText { get; set; }
        public string TypeText { get; set; }

    }
}
