/*
 * A holiday span given as start and end day, month and year, with type and flag bytes; nothing
 * here range-checks the date parts.
 */
using System;

namespace quadavan.ServiceCore.Shared
{
    public class HolidayData
    {
        public byte StartDay { get; set; }

        public byte StartMonth { get; set; }

        public int StartYear { get; set; }

        public byte EndDay { get; set; }

        public byte EndMonth { get; set; }

        public int EndYear { get; set; }

        public byte HolidayTypes { get; set; }

        public byte  Flags { get; set; }

    }
}
