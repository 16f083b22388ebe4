namespace quadavan.Core.Shared
{
    /// <summary>
    /// Which time the history log filters by (the LogTimeFilterType report parameter): the time the server
    /// logged the event, or the time the device reported. No parameter means the server's time.
    /// </summary>
    public enum LogTimeFilterType
    {
        ServerTime = 0,
        DeviceTime = 1
    }
}
