/*
 * Small DateTime helpers: labelling a nullable value as UTC without shifting it, converting a
 * value to UTC, and converting between minutes, ticks and milliseconds at 10,000 ticks per
 * millisecond.
 */
using System;

namespace quadavan.ServiceCore.Shared;

public static class CommonHelper
{
    public static DateTime? ApplyUtcDateTimeKind(this DateTime? dateTimeIn)
    {
        DateTime? utcDateTime = dateTimeIn;
        if (dateTimeIn != null)
        {
            // SpecifyKind only changes the Kind label; the clock reading stays the same.
            utcDateTime = DateTime.SpecifyKind(dateTimeIn.Value, DateTimeKind.Utc);
        }
        return utcDateTime;
    }

    public static DateTime? ConvertToUtcDateTime(DateTime? dateTimeIn)
    {
        DateTime? utcDateTime = dateTimeIn;
        if (dateTimeIn != null)
        {
            utcDateTime = dateTimeIn.Value.ToUniversalTime();
        }
        return utcDateTime;
    }

    public static long ConvertMintueToTick(long minute)
    {
        return minute * 10000 * 1000 * 60;
    }

    /// <summary>
    /// Integer division truncates, e.g. 15,000 ticks gives 1 ms.
    /// </summary>
    public static int ConvertTickToMsec(long tick)
    {
        return (int)(tick / 10000);
    }
}
