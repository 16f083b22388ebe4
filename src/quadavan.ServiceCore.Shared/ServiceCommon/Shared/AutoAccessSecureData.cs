/*
 * A timezone byte paired with an alarm group byte.
 */
namespace quadavan.ServiceCommon.Shared
{
    public class AutoAccessSecureData
    {
        public byte Timezone { get; set; }
        public byte AlarmGroupNo { get; set; }
    }
}
