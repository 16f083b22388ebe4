/*
 * Drains the queued send-data requests for one panel. Each request is replayed through a
 * device-type handler over the panel's comms link and deleted from the request queue once handled.
 * QueWorkerTask works in passes: each pass opens a fresh DbContext, reads up to ten SendDevice or
 * SendPanel rows for the worker's uid, and processes them in order, deleting each row with its own
 * SaveChanges. ProcessSendData picks the handler from SendConfigFactory by the device type of the
 * message's uid, and reports a missing handler to the user by toast. A start audit event is raised
 * on the first non-empty pass, and a matching success or failure event closes the run.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Extensions.Caching;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.AccessControl;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.LookupDelegates;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Models;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RecallStatus;
using quadavan.Services.SendConfig;

namespace quadavan.Services;

/// <summary>
/// Runs on the thread started by TaskWorkerBase.StartTask; the uid passed in selects the queue rows
/// it drains and is the device uid carried by its start and closing audit events.
/// </summary>
internal class SendDataWorker(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs)
: TaskWorkerBase(panelUid, commsConnection, tcs), IWorkerTask
{
    protected override async Task QueWorkerTask()
    {
        OnTaskStart(new WorkerStartedEventArgs(_tcs));
        EventCosInfo eventCosInfo = new()
        {
            DeviceUid = _uid,
            EventCode = EventCode.PanelSendData_Start,
            ControllerId = UidHelper.GetControllerId(_uid),
            EventInfoData = new EventInfoData()
        };

        // A cancel issued before the loop throws here, outside the try, so no audit event and no
        // OnTaskCompleted call follow.
        _tokenSource.Token.ThrowIfCancellationRequested();
        bool moreToDo = true;
        int recordLimit = 10;
        // erc holds the result of the last processed non-panel row and chooses the closing audit
        // event; SendPanel rows leave it unchanged.
        ErrorCode erc = ErrorCode.NoError;

        // A pass that finds no rows ends the loop, and a comms failure also ends it by forcing
        // emptyCount up to the limit.
        int emptyCount = 0;
        int EmptyLimit = 2;
        bool startAuditSent = false;
        while (moreToDo && emptyCount < EmptyLimit)
        {
            // Each pass gets its own context, disposed at the end of the pass; rows deleted in
            // earlier passes are already saved.
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                try
                {
                    var query = db.RequestQueues.Where(req => (req.RequestType == (short)RequestType.SendDevice || req.RequestType == (short)RequestType.SendPanel)
                       && req.DeviceUid == _uid);

                    if (query.Any())
                    {
                        if (!startAuditSent)
                        {
                            // Raised at most once per run and only when there is queued work, so a
                            // run that finds an empty queue raises no audit events at all.
                            await EventServiceClient.RaiseEventAsync(eventCosInfo, false);
                            startAuditSent = true;
                        }
                        emptyCount = 0;
                        // Ordering by RequestType keeps the two types apart, then Id keeps queue
                        // order within a type; at most ten rows are taken per pass.
                        var list = query.OrderBy(e => e.RequestType).ThenBy(e => e.Id).Take(recordLimit);
                        var records = list.ToArray();
                        // When a SendPanel row shares a batch with rows of another type, every
                        // SendPanel row in that batch is left in the queue; it is removed only when
                        // it comes back in a batch holding SendPanel rows alone.
                        var skipRemove = records.Any(x => x.RequestType == (short)RequestType.SendPanel) && records.Any(x => x.RequestType != (short)RequestType.SendPanel);

                        foreach (var req in records)
                        {
                            if (req.RequestType == (short)RequestType.SendPanel)
                            {
                                // Example: a batch of 3 SendDevice rows and 2 SendPanel rows sets
                                // skipRemove, so only the 3 SendDevice rows are processed and
                                // deleted; a later pass that sees just the 2 SendPanel rows
                                // deletes them.
                                if (skipRemove)
                                    continue;
                            }
                            else
                            {
                                SendConfigMsg? requestInfo = null;
                                try
                                {
                                    // Malformed JSON is swallowed here and leaves requestInfo
                                    // null, which is recorded as UnexpectedCommand, and the row is
                                    // then removed below.
                                    requestInfo = JsonSerializer.Deserialize<SendConfigMsg>(req.RequestInfo!);
                                }
                                catch (JsonException)
                                {
                                }
                                erc = requestInfo == null ? ErrorCode.UnexpectedCommand : await ProcessSendData(requestInfo);
                            }
                            // Any result other than CommsFailure removes the row, error results
                            // included, so a rejected request is not retried; a comms failure
                            // stops the run and keeps this row and the rest queued for a later
                            // run.
                            if (erc != ErrorCode.CommsFailure)
                            {
                                db.RequestQueues.Remove(req);
                                // Saving after each row keeps finished rows deleted even if a
                                // later row throws.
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
                        // An empty queue ends the run after a 250 ms pause.
                        moreToDo = false;
                        emptyCount++;
                        await Task.Delay(250);
                    }
                    // Checked after each pass. The rethrow is caught just below, so a cancelled
                    // run that already raised the start event closes with the failure event.
                    if (_tokenSource.Token.IsCancellationRequested)
                    {
                        moreToDo = false;
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and reported as a failed run, and the row that caused it
                    // stays queued; the next pass opens a new DbContext.
                    moreToDo = false;
                    erc = ErrorCode.UnexpectedCommand;
                    _logger.LogWarning("Failed to ProcessSendData " + ex.Message);
                }
            }
        }
        // Only a run that raised the start event raises a closing one; the failure event carries
        // the ErrorCode name in OtherInfo.
        if (startAuditSent)
        {
            if (erc == ErrorCode.NoError)
            {
                eventCosInfo.EventCode = EventCode.PanelSendData_Sucess;
            }
            else
            {
                eventCosInfo.EventCode = EventCode.PanelSendData_Failed;
                eventCosInfo.EventInfoData.OtherInfo = $"{erc}";
            }
            await EventServiceClient.RaiseEventAsync(eventCosInfo, false);
        }
        // Reached on a normal end and after any exception caught inside the loop.
        OnTaskCompleted(new WorkerEventArgs(_uid));
    }
    /// <summary>
    /// Returns the handler's ExecuteCommandAsync result. When SendConfigFactory has no handler for
    /// the device type, it logs a warning, sends a failure toast to the requesting user and returns
    /// UnexpectedCommand.
    /// </summary>
    private async Task<ErrorCode> ProcessSendData(SendConfigMsg requestInfo)
    {
        ErrorCode erc = ErrorCode.UnexpectedCommand;
        var t = UidHelper.GetDeviceType(requestInfo.DeviceUid);

        var sc = SendConfigFactory.Instance.GetSendConfigHandler(t, _commsConnection);
        if (sc != null)
        {
            await sc.SetParameterAsync(requestInfo);
            erc = await sc.ExecuteCommandAsync();
            return erc;
        }
        _logger.LogWarning("Unsupported send config request for {type}", t);
        if (erc != ErrorCode.NoError)
        {
            await SendNotificationToastMsg(requestInfo);
        }
        return erc;

    }

    /// <summary>
    /// Filters actions by ControlCommand. The test reads as (match) != inverted, so with inverted
    /// false it keeps matching actions and with true it keeps all others.
    /// </summary>
    private IList<DeviceCommandAction> GetTypeActions(IList<DeviceCommandAction> actions, ControlCommand controlCommand, bool inverted = false)
    {
        IList<DeviceCommandAction> retlist = new List<DeviceCommandAction>();
        foreach (var item in actions)
        {
            if (item.ControlCommand == controlCommand != inverted)
                retlist.Add(item);
        }
        return retlist;
    }
    /// <summary>
    /// Raises the requesting event, then, for each action whose device type has a recall handler,
    /// retrieves status from the action's uid to the EndUid found in its extra parameters, and ends
    /// with the complete event.
    /// </summary>
    private async Task PerformStatusActionsAsync(DeviceActionMsg requestInfo)
    {
        await RaiseRequestingEventAsync(requestInfo);
        foreach (var cmd in requestInfo.Actions)
        {
            var t = UidHelper.GetDeviceType(cmd.DeviceUid);
            var sc = RecallStatusFactory.Instance.GetRecallHandler(t, _commsConnection);
            if (sc != null)
            {
                var request = new RetrieveDeviceMsg()
                {
                    StartUid = cmd.DeviceUid,
                    EndUid = ControlHelper.ParseParameter(cmd.ExtraParameters, ActionParameterType.EndUid)
                };
                await sc.SetParameterAsync(request);
                await sc.ExecuteCommandAsync();
            }
        }
        await RaiseRequestingEventAsync(requestInfo, EventCode.SendDeviceActions_Complete);
    }
    /// <summary>
    /// The event's device uid is a Controller uid built from the message's ControllerId.
    /// DeviceAddress holds the numeric device type of the first action, and the reason defaults to
    /// that type's name.
    /// </summary>
    private Task RaiseRequestingEventAsync(DeviceActionMsg requestInfo, EventCode eventCode = EventCode.SendDeviceActions_Requesting, string? reason = null)
    {
        var peerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, requestInfo.ControllerId);
        EventCosInfo eventCosInfo = new()
        {
            DeviceUid = peerUid,
            EventCode = eventCode,
            ControllerId = requestInfo.ControllerId,
            EventInfoData = new EventInfoData()
        };
        DeviceType t = DeviceType.Controller;
        if (requestInfo.Actions.ElementAt(0) != null)
            t = UidHelper.GetDeviceType(requestInfo.Actions.ElementAt(0).DeviceUid);
        eventCosInfo.DeviceAddress = (int)t;
        reason ??= $"{t}";

        eventCosInfo.EventInfoData.OtherInfo = reason;

        return EventServiceClient.RaiseEventAsync(eventCosInfo, false);
    }
}
