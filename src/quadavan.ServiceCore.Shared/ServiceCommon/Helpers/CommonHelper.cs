using System;

namespace quadavan.ServiceCommon.Helpers {
    /// <summary>
    /// Date, time and tick conversion helpers.
    /// </summary>
    public class CommonHelper {
        /// <summary>
        /// Relabels the value as UTC without shifting the clock time. Null passes through.
        /// </summary>
        public static DateTime? ApplyUtcDateTimeKind(DateTime? dateTimeIn) {
            DateTime? dateTimeOut = dateTimeIn;
            if (dateTimeIn.HasValue) {
                dateTimeOut = DateTime.SpecifyKind(dateTimeIn.Value, DateTimeKind.Utc);
            }

            return dateTimeOut;
        }

        /// <summary>
        /// Convert DateTime value to UTC DateTime, the DateTimeKind must be set correctly in the original DateTime value.
        /// </summary>
        /// <param name="dateTimeIn">The DateTime to convert.</param>
        /// <returns>A UTC DateTime.</returns>
        public static DateTime? ConvertToUtcDateTime(DateTime? dateTimeIn) {
            DateTime? dateTimeOut = dateTimeIn;
            if (dateTimeIn.HasValue) {
                // An Unspecified kind is treated as local time and shifted.
                dateTimeOut = dateTimeIn.Value.ToUniversalTime();
            }

            return dateTimeOut;
        }

        /// <summary>
        /// One minute is 600,000,000 ticks.
        /// </summary>
        public static long ConvertMintueToTick(long minute) {
            return minute * (TimeSpan.TicksPerSecond * 60);
        }

        /// <summary>
        /// Truncates partial milliseconds. The result fits an int only up to about 24.8 days.
        /// </summary>
        public static int ConvertTickToMsec(long tick) {
            return (int)(tick / TimeSpan.TicksPerMillisecond);
        }
    }
}
