/*
 * Drains the database request queue for one device. Rows of type DeviceCommand or SendConfig whose
 * DeviceUid matches are read in batches of up to ten, passed to a send-config handler chosen by
 * device type, and deleted once handled. QueWorkerTask opens a new DbContext for each batch. The
 * run ends when a pass finds nothing, a handler returns CommonsError, an exception is thrown or
 * the token is cancelled. A ResetConfigStarted audit event goes out on the first non-empty pass,
 * and a completed or failed event closes the run only if that start was sent.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.Services.RecallStatus;
using quadavan.Services.SendConfig;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace quadavan.Services
{
    internal class SendDataWorker : TaskWorkerBase, IWorkerTask
    {
        public SendDataWorker(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs) 
            : base(panelUid, commsConnection, tcs)
        {
        }

        protected override async Task QueWorkerTask()
        {
            // Raised before the queue is read, and the event args carry _tcs, so a subscriber can
            // complete the caller's pending result as soon as the run begins.
            OnTaskStart(new WorkerStartedEventArgs(_tcs));

            // The same instance serves both audit events; only EventCode, and OtherInfo on
            // failure, change at the end.
            var eventCosInfo = new EventCosInfo
            {
                DeviceUid = _uid,
                EventCode = EventCode.ResetConfigStarted,
                ControllerId = UidHelper.GetControllerId(_uid),
                EventInfoData = new EventInfoData()
            };

            // This check sits outside the try, so a cancel before the loop throws out of the
            // method with no audit event and no TaskCompleted.
            _tokenSource.Token.ThrowIfCancellationRequested();

            var moreToDo = true;
            var recordLimit = 10;
            ErrorCode erc = ErrorCode.Success;
            var emptyCount = 0;
            var EmptyLimit = 2;
            var startAuditSent = false;

            // An empty pass clears moreToDo, so even with EmptyLimit at 2 the loop stops after a
            // single empty check.
            while (moreToDo && emptyCount < EmptyLimit)
            {
                // Each removal is saved at once, so rows handled before a failure stay deleted.
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    try
                    {
                         var query = db.RequestQueues
                            .Where(req => (req.RequestType == RequestType.DeviceCommand
                             || req.RequestType == RequestType.SendConfig) && req.DeviceUid == _uid);

                        if (query.Any())
                        {
                            if (!startAuditSent)
                            {
                                await EventServiceClient.RaiseEventAsync(eventCosInfo);
                                startAuditSent = true;
                            }

                            emptyCount = 0;
                            // Rows are ordered by the underlying value of RequestType and then by
                            // Id, so each type forms a block handled lowest Id first.
                            var requests = query.OrderBy(e => e.RequestType).ThenBy(e => e.Id).Take(recordLimit).ToArray();
                            // SendConfig rows are left queued when the batch holds a row of another
                            // type. For example, [cmd, cmd, cfg] processes and removes both cmd rows
                            // and keeps cfg. A batch of SendConfig rows alone removes them without
                            // sending anything.
                            var skipRemove = requests.Any(x => x.RequestType == RequestType.SendConfig) && requests.Any(x => x.RequestType != RequestType.SendConfig);
                            foreach (var req in requests)
                            {
                                // erc is not refreshed for a SendConfig row that is not skipped.
                                // The removal test below then reuses the result of the last
                                // command in this run, or Success if there was none.
                                if (req.RequestType == RequestType.SendConfig)
                                {
                                    if (skipRemove)
                                        continue;
                                }
                                else
                                {
                                    // Every non-SendConfig row, including DeviceCommand rows, is
                                    // read as a SendConfigMsg. A payload that can't be parsed
                                    // throws and ends up in the catch.
                                    var sendCfgMsg = JsonSerializer.Deserialize<SendConfigMsg>(req.RequestInfo);
                                    erc = await ProcessSendData(sendCfgMsg);
                                }

                                // Any code other than CommonsError, UnknownCommand included,
                                // deletes the row. CommonsError leaves the row queued, and setting
                                // emptyCount to EmptyLimit also fails the while condition.
                                if (erc != ErrorCode.CommonsError)
                                {
                                    db.RequestQueues.Remove(req);
                                    db.SaveChanges();
                                }
                                else
                                {
                                    moreToDo = false;
                                    emptyCount = EmptyLimit;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            moreToDo = false;
                            emptyCount++;
                            await Task.Delay(250);
                        }

                        if (_tokenSource.Token.IsCancellationRequested)
                        {
                            moreToDo = false;
                            // The catch below handles this exception, so a cancel counts as a
                            // failure, and if the start audit was sent, a ResetConfigFailed event
                            // follows.
                            _tokenSource.Token.ThrowIfCancellationRequested();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the run and counts as a failed outcome. A failure
                        // code already held in erc is kept.
                        moreToDo = false;
                        if (erc == ErrorCode.Success)
                        {
                            erc = ErrorCode.CommonsError;
                        }
                        _logger.LogWarning("Failed to ProcessSendData " + ex.Message);
                    }
                }
            }

            if (startAuditSent)
            {
                if (erc == ErrorCode.Success)
                {
                    eventCosInfo.EventCode = EventCode.ResetConfigCompletedSuccessfully;
                }
                else
                {
                    eventCosInfo.EventCode = EventCode.ResetConfigFailed;
                    eventCosInfo.EventInfoData.OtherInfo = $"{erc}";
                }

                await EventServiceClient.RaiseEventAsync(eventCosInfo);
            }

            OnTaskCompleted(new WorkerEventArgs(_uid));
        }

        /// <summary>
        /// Picks a handler by the device type taken from the message's DeviceUid, loads the message
        /// into it and returns its code unchanged. With no handler the result is UnknownCommand,
        /// which is logged and, because it never equals Success, also triggers the failure toast.
        /// </summary>
        private async Task<ErrorCode> ProcessSendData(SendConfigMsg requestInfo)
        {
            ErrorCode erc = ErrorCode.UnknownCommand;

            var type = UidHelper.GetDeviceType(requestInfo.DeviceUid);
            var handler = SendConfigFactory.Instance.GetSendConfigHandler(type, _commsConnection);

            if (handler != null)
            {
                await handler.SetParameterAsync(requestInfo);
                erc = await handler.ExecuteCommandAsync();
                return erc;
            }

            _logger.LogWarning("Unsupported send config request for {type}", type);

            if (erc != ErrorCode.Success)
            {
                await SendNotificationToastMsg(requestInfo);
            }

            return erc;
        }

        /// <summary>
        /// Filters by ControlCommand, and inverted flips the test. For [A, B, A] and A, false
        /// returns both A actions and true returns B.
        /// </summary>
        private IList<DeviceCommandAction> GetTypeActions(IList<DeviceCommandAction> actions, ControlCommand controlCommand, bool inverted = false)
        {
            IList<DeviceCommandAction> typeActions = new List<DeviceCommandAction>();
            foreach (var action in actions)
            {
                if ((action.ControlCommand == controlCommand) != inverted)
                {
                    typeActions.Add(action);
                }
            }
            return typeActions;
        }

        /// <summary>
        /// Runs a recall from each action's DeviceUid to the EndUid parsed from its
        /// ExtraParameters. Actions whose device type has no handler are passed over without any
        /// event.
        /// </summary>
        private async Task PerformStatusActionsAsync(DeviceActionMsg requestInfo)
        {
            await RaiseRequestingEventAsync(requestInfo, EventCode.StatusRequestStarted, null);

            foreach (var action in requestInfo.Actions)
            {
                var type = UidHelper.GetDeviceType(action.DeviceUid);
                var handler = RecallStatusFactory.Instance.GetRecallHandler(type, _commsConnection);
                if (handler != null)
                {
                    var retrieveMsg = new RetrieveDeviceMsg
                    {
                        StartUid = action.DeviceUid,
                        EndUid = ControlHelper.ParseParameter(action.ExtraParameters, ActionParameterType.EndUid)
                    };
                    await handler.SetParameterAsync(retrieveMsg);
                    await handler.ExecuteCommandAsync();
                }
            }

            await RaiseRequestingEventAsync(requestInfo, EventCode.StatusRequestCompleted, null);
        }

        /// <summary>
        /// DeviceAddress and the default reason come from the first action's device type, or
        /// Controller when that element is null. Actions must not be empty, because ElementAt(0)
        /// throws on an empty sequence.
        /// </summary>
        private Task RaiseRequestingEventAsync(DeviceActionMsg requestInfo, EventCode eventCode = EventCode.StatusRequestStarted, string reason = null)
        {
            var controllerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, requestInfo.ControllerId);
            var eventInfo = new EventCosInfo
            {
                DeviceUid = controllerUid,
                EventCode = eventCode,
                ControllerId = requestInfo.ControllerId,
                EventInfoData = new EventInfoData()
            };

            var type = DeviceType.Controller;
            if (requestInfo.Actions.ElementAt(0) != null)
            {
                type = UidHelper.GetDeviceType(requestInfo.Actions.ElementAt(0).DeviceUid);
            }

            eventInfo.DeviceAddress = (int)type;
            if (reason == null)
            {
                reason = $"{type}";
            }
            eventInfo.EventInfoData.OtherInfo = reason;

            return EventServiceClient.RaiseEventAsync(eventInfo);
        }
    }
}
