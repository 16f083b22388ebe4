using ScpEngine.Messages;

namespace ScpEngine
{
    /// <summary>
    /// The connection state reported through CommsStateUpdate and IScpLog.SetCommState.
    /// </summary>
    public enum CommState
    {
        Unknown = 0,
        NotConnected, // connection termated
        Connected, // IScpConnection object created
        Idle, // waiting for any request
        Error, // any error result from IScpConnection object
        ServerConnected, // IScpComms based object connects to server
        ServerConnectionTerminated, // IScpComms based object is terminated from server
        ConnectingToServer, // connecting to server
        FailedToConnect, // failed to connect to server
        FailedToValidCertificate, // failed to valid server certificate
        ScpDisabled
    }

    /// <summary>
    /// The steps of the communication loop. The order of the values matches the flow from connect
    /// to stop.
    /// </summary>
    public enum CommStateMachine
    {
        NotConnected = 0,
        Authenticated,
        ProcessMessageQueue,
        PollForResponse,
        Idle,
        ReplyToServer,
        StopCommnunication,
    }

    /// <summary>
    /// The transport that exchanges messages with the server and reports state changes through its
    /// events.
    /// </summary>
    public interface IScpComms
    {
        Task StartConnection();
        void StopConnection();
        Task<bool> ReportEventAsync(ReportEventMsg reportEventMsg);
        public bool IsScpEnabled();
        event EventHandler<LogEventArgs> CommsStatusUpdate;
        event EventHandler<CommState> CommsStateUpdate;
        event EventHandler CommsEnableScpInterface;
    }
}
