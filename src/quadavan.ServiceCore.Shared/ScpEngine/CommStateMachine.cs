namespace ScpEngine;

/// <summary>
/// Values are implicit from 0, so inserting a member shifts every later value.
/// </summary>
public enum CommStateMachine
{
    /// <summary>
    /// Internet is connected, ready to make connection to the server
    /// </summary>
    NotConnected,

    /// <summary>
    /// Scp connection is created, Comm port is connected, ready to talk to scp device
    /// </summary>
    Authenticated,

    /// <summary>
    /// send out all the messages from queue
    /// </summary>
    ProcessMessageQueue,

    /// <summary>
    /// Poll for responses from the scp device
    /// </summary>
    PollForResponse,

    /// <summary>
    /// Otherwise, idle
    /// </summary>
    Idle,

    /// <summary>
    /// Reply the responses from the devices to the server
    /// </summary>
    ReplyToServer,

    /// <summary>
    /// Stop server connection
    /// </summary>
    StopCommnunication,
}
