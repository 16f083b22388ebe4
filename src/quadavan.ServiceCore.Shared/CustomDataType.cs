/*
 * Kinds of value a custom data field can hold. Text (0) is the default, and the members run
 * without gaps from 0 to 18.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum CustomDataType
    {
        Text = 0,
        Number = 1,
        DateOnly = 2,
        License = 3,
        DateRange = 4,
        // Named by the callers (values chosen here).
        Blob = 5,
        Boolean = 6,
        CardHolder = 7,
        /// <summary>
        /// Date (8) is a different value from DateOnly (2), and Numeric (12) is a different value
        /// from Number (1); neither pair are aliases.
        /// </summary>
        Date = 8,
        DateTime = 9,
        Label = 10,
        List = 11,
        Numeric = 12,
        PIN = 13,
        Photo = 14,
        PicLink = 15,
        ScheduleCombo = 16,
        SingleChoice = 17,
        TextWithTimeout = 18,
    }
}
