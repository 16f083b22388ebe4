namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(RepeatType) is Once. Values jump from Periodic at 6 to SpecificDaysOfMonth at 8.
    /// </summary>
    public enum RepeatType
    {
        Once = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Weekdays = 4,
        Weekends = 5,
        Periodic = 6,
        SpecificDaysOfMonth = 8,
        FirstDayOfMonth = 9,
        LastDayOfMonth = 10,
        // Named by the callers (values chosen here).
        ExactInterval = 11,
        HourlyInterval = 12,
        MonthlyRelative = 13,
        Recurring = 14,
        SpecificDaysOfWeek = 15,
        WeekWise = 16,
        WeeklyBiWeekly = 17,
        YearlyRelative = 18,
        // Other spellings of the members above, named by the callers.
        FirstDaysOfMonth = FirstDayOfMonth,
        LastDaysOfMonth = LastDayOfMonth,
        Weekend = Weekends,
    }
}
