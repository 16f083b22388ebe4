namespace quadavan.Services
{
    /// <summary>
    /// The outcome of one panel reply, as TecomProtocol.GetResponseCode reads it from the rrrr
    /// code of the reply's control byte. The comms code names some codes twice (Success/AckMore
    /// for a reply with data, Ack/Acknowledged for a plain acknowledge).
    /// </summary>
    public enum ResponseCode
    {
        Success = 0,
        AckMore = Success,
        Ack = 1,
        Acknowledged = Ack,
        StorageFull = 2,
        Fail = 3,
        Busy = 4,
        NoData = 5,
        Offline = 6,
        Unsupported = 7,
        Nak_DataErr = 8,
        Nak_BadPingAck = 9,
        Invalid = 0xFF,
    }
}
