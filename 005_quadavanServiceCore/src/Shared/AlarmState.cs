namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(AlarmState) is Unacknowledged, so an unset value reads as Unacknowledged.
    /// </summary>
    public enum AlarmState
    {
        Unacknowledged = 0,
        FollowUp = 1,
        WaitingForFollowUpAck = 2
    }
}
