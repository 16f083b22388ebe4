/*
 * Alarm states numbered by position: Unacknowledged 0, FollowUp 1, WaitingForFollowUpAck 2.
 */
namespace quadavan.ServiceCommon
{
    public enum AlarmState
    {
        Unacknowledged,
        FollowUp,
        WaitingForFollowUpAck,
    }
}
