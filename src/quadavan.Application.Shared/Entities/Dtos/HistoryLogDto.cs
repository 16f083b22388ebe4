/*
 * Describes one history log entry with preformatted creation and device time texts, an optional
 * cardholder key and up to two camera keys; ApiHistoryLogDto lacks these extras.
 */
using System;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class HistoryLogDto : EntityDto
    {
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// Nullable, so an entry may lack a device time.
        /// </summary>
        public DateTime? DeviceTime { get; set; }
        public int? DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// A plain int here, not the EventCode enum.
        /// </summary>
        public int EventCode { get; set; }
        public DeviceType DeviceType { get; set; }
        public string EventDescription { get; set; }
        public string EventText { get; set; }
        public string TypeText { get; set; }
        public string CreationTimeText { get; set; }
        public string DeviceTimeText { get; set; }
        public int? CardholderId { get; set; }
        public int? Camera1 { get; set; }
        public int? Camera2 { get; set; }

    }
}
