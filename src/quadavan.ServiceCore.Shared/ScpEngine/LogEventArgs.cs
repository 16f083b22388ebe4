namespace ScpEngine;

/// <summary>
/// A status text from the SCP link together with the kind of log entry it is.
/// </summary>
public class LogEventArgs : StatusEventArgs
{
    public LogType LogType { get; set; }

    public LogEventArgs(string status) : base(status)
    {
    }
}
