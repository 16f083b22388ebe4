/*
 * Starts and cancels firmware upgrades, with at most one worker per device uid in a concurrent
 * dictionary that TaskCompleted clears. A Request command needs a positive controller id and is
 * refused with InProgress while a worker is registered under the device's uid or its controller's
 * uid. Any other command cancels that device's worker if one exists. The returned task completes
 * at once on refusal or cancel; on a successful start it is left pending.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal class UpgradeFirmwareHandler : IProcessPanelRequest
    {
        private IPanelComms _panelComms;
        private ConcurrentDictionary<string, IWorkerTask> _workerTasks = new ConcurrentDictionary<string, IWorkerTask>();

        public UpgradeFirmwareHandler(IPanelComms panelComms)
        {
            _panelComms = panelComms;
        }

        public Task<string> ProcessDataRequestAsync(byte[] request)
        {
            TaskCompletionSource<string> result = new TaskCompletionSource<string>();
            string failedMessage = string.Empty;

            var json = System.Text.Encoding.UTF8.GetString(request);
            var requestMsg = JsonSerializer.Deserialize<IpcMsg<FirmwareUpgardeMsg>>(json);
            if (requestMsg.Body.FirmwareCommand == FirmwareCommand.Request)
            {
                var controllerId = UidHelper.GetControllerId(requestMsg.Body.DeviceUid);
                if (controllerId > 0)
                {
                    var controllerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                    // Workers are keyed by device uid, so the controller-uid check matches only an
                    // upgrade requested for the controller itself. While such an upgrade runs,
                    // requests for its devices are refused, but two devices under one controller
                    // can run together.
                    if (!_workerTasks.ContainsKey(controllerUid) && !_workerTasks.ContainsKey(requestMsg.Body.DeviceUid))
                    {
                        var commsConfig = _panelComms.GetCommsConnection(controllerId);
                        // With no connection for the controller, failedMessage keeps its initial
                        // value and the caller receives it.
                        if (commsConfig != null)
                        {
                             FirmwareUpgradeWorker oTask = new FirmwareUpgradeWorker(requestMsg.Body.DeviceUid, commsConfig, requestMsg.Body.FirmwareContentBase64, result);
                             oTask.TaskCompleted += WorkerTaskCompleted;
                             oTask.TaskStarted += WorkerTaskStarted;
                             if (_workerTasks.TryAdd(requestMsg.Body.DeviceUid, oTask))
                             {
                                 oTask.StartTask();
                                 // Null keeps the result pending so it is not set below;
                                 // WorkerTaskStarted sets the Cts carried by the started event.
                                 failedMessage = null;
                             }
                             else
                             {
                                 failedMessage = "Failed to start firmware upgrade WorkerTask";
                             }
                        }
                    }else
                    {
                        failedMessage = "InProgress"; 
                    }
                }
                else
                {
                    failedMessage = "InvalidRequest";
                }
            }else
            {
                if (_workerTasks.ContainsKey(requestMsg.Body.DeviceUid))
                {
                    _workerTasks[requestMsg.Body.DeviceUid].CancelTask();
                }
            }

            if (failedMessage != null)
                result.SetResult(failedMessage);
            return result.Task;
        }

        private void WorkerTaskStarted(object sender, WorkerStartedEventArgs e)
        {
            e.Cts?.SetResult("Firmware upgrade started");
        }

        /// <summary>
        /// Removing the entry lets a new upgrade request for that device start.
        /// </summary>
        private void WorkerTaskCompleted(object sender, WorkerEventArgs e)
        {
            if (_workerTasks.ContainsKey(e.DeviceUid))
            {
                _workerTasks.TryRemove(e.DeviceUid, out var task);
            }
        }

    }
}
