/*
 * Maps UmsAutomationTrigger rows and answers the schedule questions of a time trigger. The day
 * masks are tested bit by bit: CheckDayOfWeek reads SpecificDaysOfWeek, CheckDayOfMonth reads
 * SpecificDaysOfMonth, and the ToString helpers list the days each mask selects.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// What starts an automation (AutomationId is its device): a device, operator or region event,
    /// or a time with its repeat rule.
    /// </summary>
    [Table("UmsAutomationTrigger")]
    public class AutomationTrigger : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int AutomationId { get; set; }

        public TriggerType TriggerType { get; set; }

        public string DeviceUid { get; set; }

        public int? DeviceAddress { get; set; }

        public EventCode EventCode { get; set; }

        public OperationLogic OperationLogic { get; set; }

        public DateTime TriggerTime { get; set; }

        public int LocationTz { get; set; }

        public RepeatType RepeatType { get; set; }

        public int Interval { get; set; }

        public DayOfWeek DayOfWeek { get; set; }

        /// <summary>
        /// One bit per day of the month, bit 0 for day 1.
        /// </summary>
        public uint SpecificDaysOfMonth { get; set; }

        /// <summary>
        /// One bit per weekday, bit 0 for Sunday (System.DayOfWeek order).
        /// </summary>
        public byte SpecificDaysOfWeek { get; set; }

        public int? RegionFilterId { get; set; }

        /// <summary>
        /// Every trigger type other than Time counts as an event trigger, so any added type falls
        /// on the event side.
        /// </summary>
        public static bool IsEventTrigger(TriggerType triggerType)
        {
            return triggerType != TriggerType.Time;
        }

        public bool CheckDayOfWeek(DayOfWeek dayOfWeek)
        {
            // Monday is 1, so it tests bit 1; a mask of 34 (binary 0100010) selects Monday and
            // Friday.
            return (SpecificDaysOfWeek & (1 << (int)dayOfWeek)) != 0;
        }

        public bool CheckDayOfMonth(int day)
        {
            // Days outside 1 to 31 return false instead of shifting out of range; day 31 tests bit
            // 30.
            return day >= 1 && day <= 31 && (SpecificDaysOfMonth & (1u << (day - 1))) != 0;
        }

        public bool CheckFirstDayOfMonth(DateTime date)
        {
            return date.Day == 1;
        }

        public bool CheckLastDayOfMonth(DateTime date)
        {
            // DaysInMonth accounts for leap years: in a leap year the 29th of February is the last
            // day, in other years the 28th.
            return date.Day == DateTime.DaysInMonth(date.Year, date.Month);
        }

        public string SpecificDaysOfWeekToString()
        {
            // Lists names in DayOfWeek order, so mask 34 gives "Monday,Friday"; an empty mask
            // gives an empty string.
            return string.Join(",", Enum.GetValues<DayOfWeek>().Where(CheckDayOfWeek));
        }

        public string SpecificDaysOfMonthToString()
        {
            // Mask 5 (bits 0 and 2) gives "1,3".
            return string.Join(",", Enumerable.Range(1, 31).Where(CheckDayOfMonth));
        }

        public AutomationTrigger Copy()
        {
            // MemberwiseClone makes a shallow copy, so the copy keeps the source's Id and audit
            // fields.
            return (AutomationTrigger)MemberwiseClone();
        }

        public bool IsEnabled { get; set; }
        public bool IsSelected { get; set; }
        public string RepeatSpecificData { get; set; }
        public int WeekNumber { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
    }
}
