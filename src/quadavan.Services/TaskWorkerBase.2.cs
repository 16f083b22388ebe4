/*
 * Provides the shared lifecycle for queue workers. A worker is built with its uid, comms
 * connection and completion source; StartTask runs the subclass's QueWorkerTask on the thread
 * pool, and CancelTask signals the token that the subclass checks. Subclasses call OnTaskStart and
 * OnTaskCompleted to log and to raise the TaskStarted and TaskCompleted events, which let an
 * owning handler answer its caller and drop the worker.
 */
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal abstract class TaskWorkerBase
    {
        protected CancellationTokenSource _tokenSource = new CancellationTokenSource();
        protected string _uid;
        protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
        protected ICommsConnection _commsConnection;
        protected TaskCompletionSource<string> _tcs;

        public event EventHandler<WorkerEventArgs>? TaskCompleted;
        public event EventHandler<WorkerStartedEventArgs>? TaskStarted;

        protected abstract Task QueWorkerTask();

        public TaskWorkerBase(string uid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs)
        {
            _tcs = tcs;
            _uid = uid;
            _commsConnection = commsConnection;
        }

        public void StartTask()
        {
            // The token passed here only stops a run that has not yet started; once QueWorkerTask
            // is running, cancellation takes effect only where that method checks the token.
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

        protected async Task SendNotificationToastMsg(SendConfigMsg item)
        {
            // No toast is sent when UserId is zero or below.
            if (item.UserId > 0)
            {
                await NotificationServiceClient.NotifyToastMessageAsync(
                        new quadavan.ServiceCommon.ToastNotificationMsg()
                        {
                            UserId = item.UserId,
                            TenantId = item.TenantId,
                            ResourceTextMessage = "Failed to send data command to controller"
                        });
            }
        }
    }
}
