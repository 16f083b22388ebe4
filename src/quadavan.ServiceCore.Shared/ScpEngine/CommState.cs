namespace ScpEngine;

/// <summary>
/// Values are implicit from 0, so inserting a member shifts every later value. The serial driver
/// sets Error when an open or a write fails.
/// </summary>
public enum CommState
{

    Unknown,

    /// <summary>
    /// Comm Port is not connected
    /// </summary>
    NotConnected,

    /// <summary>
    /// Comm Port is connected
    /// </summary>
    Connected,

    /// <summary>
    /// Comm Port is idle
    /// </summary>
    Idle,

    /// <summary>
    /// Comm Port has error
    /// </summary>
    Error,

    /// <summary>
    /// Server is Connected
    /// </summary>
    ServerConnected,

    /// <summary>
    /// Server connection terminated
    /// </summary>
    ServerConnectionTerminated,

    /// <summary>
    /// Negotiating connection to server
    /// </summary>
    ConnectingToServer,

    /// <summary>
    /// Failed to connect to server
    /// </summary>
    FailedToConnect,

    /// <summary>
    /// Server Certificate is not valid
    /// </summary>
    FailedToValidCertificate,

    /// <summary>
    /// SCP interface is not enabled
    /// </summary>
    ScpDisabled,

}
