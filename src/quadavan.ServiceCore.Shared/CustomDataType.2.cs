/*
 * Types a custom data field can hold, numbered 0 to 4 from Text to DateRange.
 */
namespace quadavan.ServiceCore.Shared;

public enum CustomDataType
{
    Text,
    Number,
    DateOnly,
    License,
    DateRange
}
