/*
 * One trigger of an automation. It holds its type, event code and source device fields, together
 * with a trigger time, a repeat pattern, an interval and day selectors.
 */
using Abp.Application.Services.Dto;
using System;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AutomationTriggerDto : EntityDto
    {
        [Required]
        public int AutomationId { get; set; }
        public TriggerType TriggerType { get; set; }
        public EventCode EventCode { get; set; }
        public string DeviceUid { get; set; }
        public string DeviceName { get; set; }
        public int? DeviceAddress { get; set; }
        public int LocationTz { get; set; }
        public DateTime TriggerTime { get; set; }
        public RepeatType RepeatType { get; set; }
        public int Interval { get; set; }
        /// <summary>
        /// SpecificDaysOfWeek is a byte, so it holds at most 8 bit flags. SpecificDaysOfMonth is a
        /// uint with 32 bits.
        /// </summary>
        public byte SpecificDaysOfWeek { get; set; }
        public uint SpecificDaysOfMonth { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
    }


}
