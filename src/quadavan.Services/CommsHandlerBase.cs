/*
 * Runs at most one worker per panel, keyed by panel UID, and puts panels in a backlog once
 * _maxTasksAllowed workers are running (zero means no limit). StartWorkerProcessAsync builds the
 * UID, starts a worker if none is running for it, and reports the outcome through the caller's
 * TaskCompletionSource. When a worker raises TaskCompleted, it is removed and backlog panels are
 * started. The mutex guards the dictionary and the backlog on both paths.
 */
using System.Collections.Concurrent;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore;

namespace quadavan.Services
{
    internal abstract class CommsHandlerBase
    {
        protected IPanelComms _panelComms;

        protected int _maxTasksAllowed = 0;
        protected Mutex? _mutex = null;
        protected ConcurrentDictionary<string, IWorkerTask> _workerTasks = new ConcurrentDictionary<string, IWorkerTask>();
        /// <summary>
        /// A set, so a panel appears in the backlog at most once.
        /// </summary>
        private HashSet<string> _backlogWorkerTasks = new HashSet<string>();

        protected CommsHandlerBase(IPanelComms panelComms)
        {
            _panelComms = panelComms;
            _mutex = new Mutex(false);
        }

        protected virtual void WorkerTaskStarted(object? sender, WorkerStartedEventArgs e)
        {
            // Completes the source carried by the event, so a caller awaiting
            // StartWorkerProcessAsync resumes when the worker starts rather than when it finishes.
            e.Cts?.SetResult("WorkerTaskStarted");
        }
        protected virtual void WorkerTaskCompleted(object? sender, WorkerEventArgs e)
        {
            var panelUid = e.DeviceUid;
            _mutex?.WaitOne();
            if (_workerTasks.ContainsKey(panelUid))
            {
                _workerTasks.TryRemove(panelUid, out _);

                // The body runs at least once and starts at most one backlog panel per pass. With
                // _maxTasksAllowed at 0 the loop condition is false, so each completion starts at
                // most one backlog panel.
                do
                {
                    if (_backlogWorkerTasks.Count > 0)
                    {
                        var backlogPanelAddress = _backlogWorkerTasks.First();
                        StartWorkerTask(backlogPanelAddress);

                        _backlogWorkerTasks.Remove(backlogPanelAddress);
                    }
                } while (_workerTasks.Count < _maxTasksAllowed && _backlogWorkerTasks.Count > 0);
            }
            _mutex?.ReleaseMutex();
        }

        protected virtual IWorkerTask CreateWorkerTask(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string?>? tcs)
        {
            return new SendDataWorker(panelUid, commsConnection, tcs);
        }

        protected virtual Task<string?>? StartWorkerProcessAsync(int controllerId, TaskCompletionSource<string?>? tcs)
        {
            var panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);

            _mutex?.WaitOne();
            if (_workerTasks.ContainsKey(panelUid) == false)
            {
                StartWorkerTask(panelUid, tcs);
            }
            else
            {
                // Subclasses can allow a repeat request to be remembered so that it runs after the
                // current worker finishes.
                if (IsAllowedAlreadyStartedBacklog())
                    _backlogWorkerTasks.Add(panelUid);

                // The caller's task completes at once with this message.
                tcs?.SetResult("WorkerTaskAlreadyStarted");
            }
            _mutex?.ReleaseMutex();

            return tcs?.Task;
        }

        protected virtual bool IsAllowedAlreadyStartedBacklog()
        {
            return false;
        }

        private void StartWorkerTask(string panelUid, TaskCompletionSource<string?>? tcs = null)
        {
            var controllerId = UidHelper.GetControllerId(panelUid);
            var commsConnection = _panelComms.GetCommsConnection(controllerId);
            // An offline or missing connection is reported through tcs and is not put in the
            // backlog.
            if (commsConnection?.IsOnline() == true)
            {
                if (_maxTasksAllowed == 0 || _workerTasks.Count < _maxTasksAllowed)
                {
                    var newTask = CreateWorkerTask(panelUid, commsConnection, tcs);
                    // The handlers are attached before StartTask so that the start and completion
                    // events reach this class.
                    newTask.TaskCompleted += WorkerTaskCompleted;
                    newTask.TaskStarted += WorkerTaskStarted;
                    // TryAdd fails if a worker with this UID is already in the dictionary.
                    if (_workerTasks.TryAdd(panelUid, newTask))
                    {
                        newTask.StartTask();
                    }
                    else
                        tcs?.SetResult("Failed to start worker task " + panelUid);
                }
                else
                {
                    // At the limit, the panel waits in the backlog and the caller is told at once
                    // that it was queued.
                    _backlogWorkerTasks.Add(panelUid);
                    tcs?.SetResult("Queued worker task " + panelUid);
                }
            }
            else 
                tcs?.SetResult("PanelCommsIsOffline");
        }
    }
}
