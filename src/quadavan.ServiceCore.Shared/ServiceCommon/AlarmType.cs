/*
 * Explicit alarm codes; AllAlarm is listed last yet has the lowest value, 218.
 */
namespace quadavan.ServiceCommon
{
    public enum AlarmType
    {
        UnacknowledgedAlarm = 219,
        FollowUpAlarm = 220,
        AllAlarm = 218,
    }
}
