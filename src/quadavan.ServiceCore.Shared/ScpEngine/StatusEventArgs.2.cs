/*
 * Event data holding one status string, set once through the constructor.
 */
namespace ScpEngine;

public class StatusEventArgs : EventArgs
{
    public string Status { get; private set; }

    public StatusEventArgs(string status)
    {
        Status = status;
    }
}
