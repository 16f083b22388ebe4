/*
 * Base class for background workers that are each bound to one device uid and comms connection.
 * StartTask runs the subclass's QueWorkerTask on the thread pool, and CancelTask signals the token
 * the subclass polls. The TaskStarted and TaskCompleted events let an owning handler track the
 * run. Subclasses raise them through OnTaskStart and OnTaskCompleted, which also log.
 */
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using Microsoft.Extensions.Logging;

namespace quadavan.Services
{
    internal abstract class TaskWorkerBase
    {
        protected string _uid ;
        protected ICommsConnection _commsConnection;
        protected TaskCompletionSource<string> _tcs;
        protected abstract Task QueWorkerTask();
        public event EventHandler<WorkerEventArgs> TaskCompleted;
        public event EventHandler<WorkerStartedEventArgs> TaskStarted;
        protected CancellationTokenSource _tokenSource = new CancellationTokenSource();
        protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();

        public TaskWorkerBase(string uid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs)
        {
            _tcs = tcs;
            _uid = uid;
            _commsConnection = commsConnection;
        }

        public void StartTask()
        {
            // Returns at once without keeping the task. The token only stops a start that is
            // already cancelled; after that, the subclass must check it itself.
            Task.Factory.StartNew(QueWorkerTask, _tokenSource.Token);
        }

        protected virtual void OnTaskCompleted(WorkerEventArgs e)
        {
            _logger.LogInformation("TaskWorker complete " + e.DeviceUid);
            TaskCompleted?.Invoke(this, e);
        }

        protected virtual void OnTaskStart(WorkerStartedEventArgs e)
        {
            _logger.LogInformation("TaskWorker start " + _uid);
            TaskStarted?.Invoke(this, e);
        }

        public void CancelTask()
        {
            _tokenSource.Cancel();
        }

        protected async System.Threading.Tasks.Task SendNotificationToastMsg(SendConfigMsg item)
        {
            // A toast is sent only for a positive UserId; otherwise nothing is reported.
            if (item.UserId > 0)
            {
                await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg
                {
                    UserId = item.UserId,
                    TenantId = item.TenantId,
                    ResourceTextMessage = "Failed to send data command to controller"
                });
            }
        }
    }
}
