namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// default(AlarmState) is Unacknowledged, so an unset value reads as Unacknowledged.
    /// </summary>
    public enum AlarmState
    {
        Unacknowledged = 0,
        FollowUp = 1,
        WaitingForFollowUpAck = 2,
        // Named by the callers (values chosen here).
        Acknowledged = 3,
        // Other spellings of the members above, named by the callers.
        Acked = Acknowledged,
        UnAcked = Unacknowledged,
    }
}
