/*
 * Battery test schedule: a frequency, a start hour and minute, and a time value, all stored as
 * bytes.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class BatteryTestData
    {
        public byte TestFrequency { get; set; }
        public byte StartHour { get; set; }
        public byte StartMinute { get; set; }
        public byte Time { get; set; }
    }
}
