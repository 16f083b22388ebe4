/*
 * Contract for a worker that can be started and cancelled and that reports through two events.
 * TaskStarted hands listeners a TaskCompletionSource<string>, so the side that raises the event
 * and the side that completes it share one result. TaskCompleted carries the device UID the work
 * concerned.
 */
using System;
using System.Threading.Tasks;

namespace quadavan.ServiceCore
{
    public interface IWorkerTask
    {
        event EventHandler<WorkerEventArgs> TaskCompleted;
        event EventHandler<WorkerStartedEventArgs> TaskStarted;

        void StartTask();

        void CancelTask();
    }

    public class WorkerStartedEventArgs : EventArgs
    {
        public TaskCompletionSource<string> Cts { get; private set; }

        public WorkerStartedEventArgs(TaskCompletionSource<string> cts)
        {
            this.Cts = cts;
        }
    }

    public class WorkerEventArgs : EventArgs
    {
        public String DeviceUid { get; private set; }

        public WorkerEventArgs(String uid)
        {
            this.DeviceUid = uid;
        }
    }
}
