/*
 * Starts and cancels firmware upgrades per device. A Start request is accepted only for a positive
 * controller id that has a comms connection and no upgrade already tracked under either the
 * controller's uid or the device's uid. The new FirmwareUpgradeWorker is stored under the device
 * uid until its completed event removes it. Any other command cancels the tracked worker for that
 * device uid. The returned task completes with an error text, or, for a started upgrade, from the
 * worker's started event.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Extensions.Caching;
using quadavan.MultiTenancy;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.AccessControl;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.LookupDelegates;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    internal class UpgradeFirmwareHandler : IProcessPanelRequest
    {
        private IPanelComms _panelComms;
        /// <summary>
        /// Keyed by the requesting device uid; entries are added on start and removed by
        /// WorkerTaskCompleted.
        /// </summary>
        private ConcurrentDictionary<string, IWorkerTask> _workerTasks = new();

        public UpgradeFirmwareHandler(IPanelComms panelComms)
        {
            _panelComms = panelComms;
        }

        public Task<string> ProcessDataRequestAsync(byte[] request)
        {
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            // Stays at its initial value when no connection is found or for a non-Start command,
            // and the task then completes with it at once.
            var responseMessage = string.Empty;
            var json = Encoding.UTF8.GetString(request);
            var jsonMsg = JsonSerializer.Deserialize<IpcMsg<FirmwareUpgardeMsg>>(json);
            if (jsonMsg!.Body.FirmwareCommand == FirmwareCommand.Start)
            {
                var controllerId = UidHelper.GetControllerId(jsonMsg.Body.DeviceUid);
                if (controllerId > 0)
                {
                    var uid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                    if (!_workerTasks.ContainsKey(uid) && !_workerTasks.ContainsKey(jsonMsg.Body.DeviceUid))
                    {
                        var conn = _panelComms.GetCommsConnection(controllerId);
                        if (conn != null)
                        {
                            FirmwareUpgradeWorker worker = new FirmwareUpgradeWorker(jsonMsg.Body.DeviceUid, conn, jsonMsg.Body.FirmwareContentBase64, tcs);
                            worker.TaskCompleted += WorkerTaskCompleted;
                            worker.TaskStarted += WorkerTaskStarted;

                            if (_workerTasks.TryAdd(jsonMsg.Body.DeviceUid, worker))
                            {
                                worker.StartTask();
                                // Null leaves the completion source open here; WorkerTaskStarted
                                // completes it once the worker raises its start event.
                                responseMessage = null;
                            }
                            else
                            {
                                responseMessage = "Failed to start firmware upgrade WorkerTask";
                            }
                        }
                    }
                    else
                        responseMessage = "InProgress";
                }
                else
                    responseMessage = "InvalidRequest";
            }
            else
            {
                if (_workerTasks.ContainsKey(jsonMsg.Body.DeviceUid))
                {
                    // Only signals the worker's token; the entry is removed later, when the worker
                    // reports completion.
                    _workerTasks[jsonMsg.Body.DeviceUid].CancelTask();
                }
            }
            if (responseMessage != null)
                tcs.SetResult(responseMessage);
            return tcs.Task;
        }

        private void WorkerTaskStarted(object? sender, WorkerStartedEventArgs e)
        {
            // Cts is null-checked, so a start event without a completion source sets nothing.
            e.Cts?.SetResult("Firmware upgrade started");
        }

        private void WorkerTaskCompleted(object? sender, WorkerEventArgs e)
        {
            if (_workerTasks.ContainsKey(e.DeviceUid))
            {
                _workerTasks.TryRemove(e.DeviceUid, out var task);
            }
        }
    }
}
