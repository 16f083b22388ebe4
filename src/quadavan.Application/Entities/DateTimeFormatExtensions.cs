using System;
using quadavan.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// The audit date formats (AuditHelper.ApplyDateTimeFormat*) in the extension form the app services call them in.
    /// </summary>
    public static class DateTimeFormatExtensions
    {
        public static string ApplyDateTimeFormat(this string dateTimeString, bool dateOnly = false)
        {
            return AuditHelper.ApplyDateTimeFormat(dateTimeString, dateOnly);
        }

        public static string ApplyDateTimeFormatLocalTime(this DateTime dateTime, string format = null)
        {
            return AuditHelper.ApplyDateTimeFormatLocalTime(dateTime, format);
        }
    }
}
