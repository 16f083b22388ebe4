/*
 * Alarm kinds with fixed codes; AllAlarm is listed last but has the lowest value, 218.
 */
namespace quadavan.ServiceCore.Shared;

public enum AlarmType
{
    UnacknowledgedAlarm = 219,
    FollowUpAlarm = 220,
    AllAlarm = 218
}
