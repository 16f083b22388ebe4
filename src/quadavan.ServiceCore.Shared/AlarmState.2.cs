/*
 * Alarm states numbered by position: Unacknowledged 0, FollowUp 1, WaitingForFollowUpAck 2.
 */
namespace quadavan.ServiceCore.Shared;

public enum AlarmState
{
    Unacknowledged,
    FollowUp,
    WaitingForFollowUpAck
}
