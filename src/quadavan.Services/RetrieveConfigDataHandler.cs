/*
 * Queues configuration-retrieval requests for a panel in the database and drains that queue in a
 * background worker. ProcessDataRequestAsync deserializes the message, takes the controller id
 * from its start UID and, if it is positive, stores a RequestQueue row keyed by the panel UID
 * before asking the base class to start a worker through CreateWorkerTask. RetrieveDataWorker
 * raises a start event and reads queued retrieve and recall rows for its UID in batches. It passes
 * each row to a handler from the matching factory and deletes rows whose outcome is final. It
 * stops when the queue is empty, on a non-final error or on cancellation, then raises a completed
 * or failed event.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using quadavan.Services.RecallStatus;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;

namespace quadavan.Services
{
    internal class RetrieveConfigDataHandler : CommsHandlerBase, IProcessPanelRequest
    {
        public RetrieveConfigDataHandler(IPanelComms panelComms) : base(panelComms)
        {
            // _maxTasksAllowed is a base-class field; this handler sets it to 5.
            _maxTasksAllowed = 5;
        }

        private async Task<string> StartWorkerProcessAsync(int controllerId, RetrieveDeviceMsg msgBody, TaskCompletionSource<string> tcs)
        {
            // A start UID of Recall type is not added to the queue, but the worker is still
            // started and will process whatever rows are already queued.
            if (UidHelper.GetDeviceType(msgBody.StartUid) != DeviceType.Recall)
            {
                // Ensure the request is added to the queue
                string startUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);
                using var context = quadavanServiceDbContext.CreateDbContext();
                // RequestInfo holds the serialized message body; the worker deserializes it back
                // into a RetrieveDeviceMsg.
                context.Add(new RequestQueue { DeviceUid = startUid, RequestType = CmdTypeDef.RetrieveConfigData, RequestInfo = JsonSerializer.Serialize(msgBody) });
                context.SaveChanges();
            }

            return await StartWorkerProcessAsync(controllerId, tcs);
        }

        public async Task<string> ProcessDataRequestAsync(byte[] request)
        {
            string result = string.Empty;
            // convert the byte array to a RetrieveDeviceMsg object
            var msg = JsonSerializer.Deserialize<IpcMsg<RetrieveDeviceMsg>>(Encoding.UTF8.GetString(request));
            RetrieveDeviceMsg? msgBody = msg!.Body;
            // get the controller id from the UID
            int controllerId = UidHelper.GetControllerId(msgBody.StartUid);

            // When the controller id is zero or negative, nothing is queued and the empty string
            // is returned.
            if (controllerId > 0)
            {
                var tcs = new TaskCompletionSource<string>();
                result = await StartWorkerProcessAsync(controllerId, msgBody, tcs);
            }

            return result;
        }

        protected override IWorkerTask CreateWorkerTask(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs)
        {
            return new RetrieveDataWorker(panelUid, commsConnection, tcs);
        }
    }

    internal class RetrieveDataWorker : TaskWorkerBase, IWorkerTask
    {
        public RetrieveDataWorker(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs) : base(panelUid, commsConnection, tcs)
        {
        }

        protected async override Task QueWorkerTask()
        {
            OnTaskStart(new WorkerStartedEventArgs(_tcs));

            // Indicate the start of this activity
            EventCosInfo eventInfo = new()
            {
                DeviceUid = _uid,
                EventCode = EventCode.DataProcessStart,
                ControllerId = UidHelper.GetControllerId(_uid),
                EventInfoData = new EventInfoData()
            };
            await EventServiceClient.RaiseEventAsync(eventInfo, (byte)CommonEventDescriptor.SoftwareComms, 0);

            // A cancellation here throws before the try block, so neither the completed nor the
            // failed event is raised.
            _tokenSource!.Token.ThrowIfCancellationRequested();

            // get the queued retrieve and recall requests for this panel
            bool moreToDo = true;
            // Each pass takes at most 10 rows and then queries again, so rows added during a run
            // are picked up. With 23 queued rows, the passes take 10, 10 and 3 rows, and the
            // fourth query finds none and ends the loop.
            int recordLimit = 10;
            ErrorCode erc = ErrorCode.OK;

            while (moreToDo)
            {
                short retrieveType = CmdTypeDef.RetrieveConfigData;
                short recallType = CmdTypeDef.RecallStatus;

                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    try
                    {
                        // Rows are matched on the worker's own UID, so the queue has to be keyed
                        // by the same panel UID that ProcessDataRequestAsync builds.
                        var queRequests = db.RequestQueues.Where(req => (req.RequestType == retrieveType || req.RequestType == recallType) && (req.DeviceUid == _uid));

                        if (queRequests.Any())
                        {
                            // Ordering by Id processes rows in the order they were inserted.
                            RequestQueue[] requests = [.. queRequests.OrderBy(e => e.Id).Take(recordLimit)];

                            foreach (var req in requests)
                            {
                                if (req.RequestType == retrieveType)
                                {
                                    erc = await ProcessRetrieveData(JsonSerializer.Deserialize<RetrieveDeviceMsg>(req.RequestInfo)!);
                                }
                                else
                                {
                                    erc = await ProcessRecallData(JsonSerializer.Deserialize<RetrieveDeviceMsg>(req.RequestInfo)!);
                                }

                                // These codes are final, so the row is deleted. Every one except
                                // LimitExceeded is then reset to OK and the batch continues. For
                                // example, UnknownDevice removes the row and moves on, while
                                // LimitExceeded removes it and ends the run as a failure. Any
                                // other code leaves the row queued.
                                if (erc == ErrorCode.OK || erc == ErrorCode.UnknownDevice
                                    || erc == ErrorCode.UnknownMessage || erc == ErrorCode.LimitExceeded || erc == ErrorCode.UnsupportedRequest)
                                {
                                    db.RequestQueues.Remove(req);
                                    db.SaveChanges();

                                    if (erc != ErrorCode.LimitExceeded)
                                    {
                                        erc = ErrorCode.OK;
                                    }
                                }

                                // Leaves the batch; with moreToDo false the outer loop also ends,
                                // and erc decides the final event.
                                if (erc != ErrorCode.OK)
                                {
                                    // Abort the loop on error
                                    moreToDo = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            moreToDo = false;
                            break;
                        }

                        // Cancellation is only checked between batches, so the current batch runs
                        // to the end first.
                        if (_tokenSource.Token.IsCancellationRequested)
                        {
                            moreToDo = false;
                            _tokenSource.Token.ThrowIfCancellationRequested();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the run. Apart from cancellation, it is reported as a
                        // failed run.
                        moreToDo = false;
                        // On cancellation erc keeps its last value, so the final event reflects
                        // the results gathered so far.
                        if (ex is not OperationCanceledException)
                        {
                            erc = ErrorCode.FailedToProcessRequest;
                        }
                        _logger.LogWarning("Failed to ProcessRetrieveOrRecallData " + ex.Message, null);
                    }
                }
            }

            // The start event object is reused for the final event; only its code changes, and on
            // failure OtherInfo carries the error code name.
            if (erc == ErrorCode.OK)
            {
                eventInfo.EventCode = EventCode.DataProcessCompleted;
            }
            else
            {
                eventInfo.EventCode = EventCode.DataProcessingFailed;
                eventInfo.EventInfoData!.OtherInfo = $"{erc}";
            }

            await EventServiceClient.RaiseEventAsync(eventInfo, (byte)CommonEventDescriptor.SoftwareComms, 0);

            OnTaskCompleted(new WorkerEventArgs(_uid));
        }

        /// <summary>
        /// Looks up the retrieve handler by the device type of the request's start UID. A null
        /// handler gives UnsupportedRequest, which the loop treats as final, so the row is deleted.
        /// </summary>
        async private Task<ErrorCode> ProcessRetrieveData(RetrieveDeviceMsg requestInfo)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(requestInfo.StartUid);
            IRetrieveCommand? handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(deviceType, _commsConnection!);
            if (handler != null)
            {
                await handler.SetParameterAsync(requestInfo);
                return await handler.ExecuteCommandAsync();
            }
            _logger.LogWarning("Unsupported retrieve request for {type}", deviceType);
            return ErrorCode.UnsupportedRequest;
        }

        /// <summary>
        /// Works like ProcessRetrieveData but takes its handler from RecallStatusFactory.
        /// </summary>
        async private Task<ErrorCode> ProcessRecallData(RetrieveDeviceMsg requestInfo)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(requestInfo.StartUid);
            IRetrieveCommand? handler = RecallStatusFactory.Instance.GetRecallHandler(deviceType, _commsConnection!);
            if (handler != null)
            {
                await handler.SetParameterAsync(requestInfo);
                return await handler.ExecuteCommandAsync();
            }
            _logger.LogWarning("Unsupported recall request for {type}", deviceType);
            return ErrorCode.UnsupportedRequest;
        }
    }
}
