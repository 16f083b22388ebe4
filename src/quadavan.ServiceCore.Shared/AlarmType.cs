namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// No member is 0. The values 218 to 220 match DeviceType AllAlarms, UnacknowledgedAlarm and
    /// FollowUpAlarm.
    /// </summary>
    public enum AlarmType
    {
        UnacknowledgedAlarm = 219,
        FollowUpAlarm = 220,
        AllAlarm=218,
        // Other spellings of the members above, named by the callers.
        AlarmsAll = AllAlarm,
        AlarmsFollowUp = FollowUpAlarm,
        AlarmsUnAcked = UnacknowledgedAlarm,
    }
}
