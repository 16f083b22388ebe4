namespace ServerStatus
{
    /// <summary>
    /// Last result of the checks that report only a change, kept by MainForm between timer ticks.
    /// </summary>
    public class ServerStatus
    {
        public ServerState DbConnectionState { get; set; }
    }
}
