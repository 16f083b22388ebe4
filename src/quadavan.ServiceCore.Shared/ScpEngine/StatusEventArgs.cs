/*
 * Event payload carrying a status string; the setter is private, so the value is fixed when the
 * object is built.
 */
using System;

namespace ScpEngine;

public class StatusEventArgs : EventArgs
{
    public string? Status { get; private set; }

    public StatusEventArgs(string status)
    {
        Status = status;
    }
}
