/*
 * Event arguments for worker notifications: one hands listeners a string TaskCompletionSource to
 * complete, and the other carries a device uid.
 */
namespace quadavan.ServiceCore;

public class WorkerStartedEventArgs:EventArgs
{
    public TaskCompletionSource<string> Cts { get; private set; }
    public WorkerStartedEventArgs(TaskCompletionSource<string> cts)
    {
        Cts = cts;
    }
}

public class WorkerEventArgs:EventArgs
{
    public string DeviceUid { get; private set; }
    public WorkerEventArgs(string uid)
    {
        DeviceUid = uid;
    }
}
