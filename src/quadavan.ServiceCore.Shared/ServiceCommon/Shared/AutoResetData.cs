/*
 * An auto reset time byte paired with an alarm group byte.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class AutoResetData
    {
        public byte AutoResetTime { get; set; }
        public byte AlarmGroup { get; set; }
    }
}
