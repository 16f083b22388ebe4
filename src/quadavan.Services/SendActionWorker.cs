/*
 * Drains queued SendAction requests for one device uid from the database in batches of up to ten
 * and dispatches each request's actions. RetrieveDevice actions go through recall-status handlers,
 * bracketed by a requesting event and a completed event. Firmware upgrade and cancel actions go to
 * the panel comms service, and other commands go through control-factory handlers. A failed
 * handler result sends a toast to the requesting user. If this connection's controller is offline
 * after a dispatch, RetrieveDevice records are kept in a static per-controller list and replayed
 * once the queue is empty and the controller is online again; any other record stops the run and
 * stays queued.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.Services.Controls;
using quadavan.Services.RecallStatus;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

/// <summary>
/// Worker thread performing sending commands to field devices
/// </summary>
internal class SendActionWorker : TaskWorkerBase, IWorkerTask
{
    /// <summary>
    /// Static, so it is shared by every worker instance and outlives each run. It is keyed by
    /// controller id and holds records whose RetrieveDevice actions were sent while that controller
    /// was offline. These records are already deleted from the database, so this list is their only
    /// copy.
    /// </summary>
    private static Dictionary<int,  List<RequestQueue>> _updateAllDeviceStatusSavedCmds = new();

    
    public SendActionWorker(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs):
        base(panelUid, commsConnection, tcs)
    {}

    /// <summary>
    /// Each pass opens a fresh DbContext and either processes a batch or replays parked records.
    /// The loop ends when there is nothing to do, when an offline non-retrieve record is hit, on
    /// cancellation, or on any exception. Cancellation raised inside the try is caught and logged
    /// like other failures, so OnTaskCompleted still fires. Cancellation at the check before the
    /// loop propagates instead.
    /// </summary>
    protected override async Task QueWorkerTask()
    {
        OnTaskStart(new WorkerStartedEventArgs(_tcs));

        _tokenSource.Token.ThrowIfCancellationRequested();

        bool iterateMore = true;
        int count = 10; //send 10 action one call for multiple controller
        
        ErrorCode errorCode = ErrorCode.Success;

        while (iterateMore)
        {
            using (var dbContext = quadavanServiceDbContext.CreateDbContext())
            {
                try
                {
                    var requestMsgRecords = dbContext.RequestQueues
                        .Where(req => req.RequestType == RequestType.SendAction 
                                      && req.DeviceUid == _uid)
                        .OrderBy(e=>e.RequestType)
                        .Take(count)
                        .ToArray();

                    if (requestMsgRecords.Any())
                    {
                        foreach (var record in requestMsgRecords)
                        {
                            var msg = System.Text.Json.JsonSerializer.Deserialize<DeviceActionMsg>(record.RequestInfo);
                            var requestTime = DateTime.UtcNow;
                            // A tick is 100 ns, so 3,000,000,000 ticks is 300 seconds. A message
                            // stamped 6 minutes ago (3.6e9 ticks) is not sent, but it still falls
                            // through to deletion below.
                            if (requestTime.Ticks - msg.TimeStamped < 3000000000)
                            {
                                // The send is attempted before the online check, so the check
                                // reflects the connection state after the send.
                                await ProcessSendData(msg);
                                var currentControllerId = UidHelper.GetControllerId(record.DeviceUid);
                                // Parking only applies when the record targets the controller this
                                // connection serves.
                                if (_commsConnection.ControllerId == currentControllerId && 
                                    !_commsConnection.IsOnline())
                                {
                                    if (msg.Actions.Any(x => x.ControlCommand == ControlCommand.RetrieveDevice))
                                    {
                                        if (_updateAllDeviceStatusSavedCmds.ContainsKey(currentControllerId))
                                        {
                                            _updateAllDeviceStatusSavedCmds[currentControllerId].Add(record);
                                        }
                                        else
                                        {
                                            // The first parked record for a controller creates its
                                            // list.
                                            _updateAllDeviceStatusSavedCmds.TryAdd(currentControllerId, new List<RequestQueue>{record});
                                        }
                                    }
                                    else
                                    {
                                        // Keep the record queued so it is sent on a later run.
                                        iterateMore = false;
                                        // Breaking here skips the Remove below, so the record
                                        // stays in the table.
                                        break;
                                    }
                                }
                            }

                            if (errorCode != ErrorCode.Success)
                            {
                                iterateMore = false;
                                break;
                            }

                            //delete after processed
                            dbContext.RequestQueues.Remove(record);
                            // Saving after each record means earlier deletions persist even if a
                            // later record throws.
                            dbContext.SaveChanges();
                        }
                        
                    }
                    else if (_updateAllDeviceStatusSavedCmds.ContainsKey(_commsConnection.ControllerId) &&
                             _commsConnection.IsOnline())
                    {
                        // Reached only when no queued rows remain for this uid, so fresh requests
                        // are handled before parked replays.
                        var cmds = _updateAllDeviceStatusSavedCmds[_commsConnection.ControllerId];

                        var cmdRecords = new List<RequestQueue>();
                        foreach (var record in cmds)
                        {
                            var msg = System.Text.Json.JsonSerializer.Deserialize<DeviceActionMsg>(record.RequestInfo);
                             
                            await ProcessSendData(msg);
                            
                            // A replayed record counts as delivered only if the connection is
                            // still online after sending. Otherwise it stays in the list for the
                            // next pass.
                            if (_commsConnection.IsOnline())
                            {
                                cmdRecords.Add(record);
                            }
                        }

                        foreach (var cmdRecord in cmdRecords)
                        {
                            cmds.Remove(cmdRecord);
                        }
                        // This assigns the same list instance back to its key.
                        _updateAllDeviceStatusSavedCmds[_commsConnection.ControllerId] = cmds;
                        // Dropping the empty key makes the replay branch fail on the next pass,
                        // which ends the loop. While entries remain and the connection is online,
                        // each pass replays them again.
                        if (_updateAllDeviceStatusSavedCmds[_commsConnection.ControllerId].Count() == 0)
                        {
                            _updateAllDeviceStatusSavedCmds.Remove(_commsConnection.ControllerId);
                        }

                    }
                    else
                    {
                        iterateMore = false;
                    }

                    if (_tokenSource.Token.IsCancellationRequested)
                    {
                        iterateMore = false;
                        _tokenSource.Token.ThrowIfCancellationRequested();
                    }


                }
                catch (Exception e)
                {
                    iterateMore = false;
                    _logger.LogWarning("Failed to ProcessSendData " + e.Message);
                }

            }


        }

        OnTaskCompleted(new WorkerEventArgs(_uid));
    }

    /// <summary>
    /// Get actions by type, or inverted
    /// </summary>
    private IList<DeviceCommandAction> GetTypeActions(IList<DeviceCommandAction> actions, ControlCommand controlCommand, bool inverted = false)
    {
        IList<DeviceCommandAction> results = new List<DeviceCommandAction>();
        foreach (var item in actions)
        {
            // This parses as (item.ControlCommand == controlCommand) != inverted. With inverted
            // false only matching actions are kept; with true only non-matching ones are kept.
            if (item.ControlCommand == controlCommand != inverted)
            {
                results.Add(item);
            }
        }

        return results;
    }
    
    
    /// <summary>
    /// Runs each action through the recall handler for the device type parsed from its uid and
    /// skips actions that have no handler. The range runs from the action's uid to the EndDeviceUid
    /// in its extra parameters. A requesting event is raised before the actions and a completed
    /// event after them.
    /// </summary>
    private async Task PerformStatusActionsAsync(DeviceActionMsg requestInfo)
    {

        await RaiseRequestingEventAsync(requestInfo);

        //execute all the commands in Actions - target controller only
        foreach (var action in requestInfo.Actions)
        {
            var deviceType = UidHelper.GetDeviceType(action.DeviceUid);
            
            
            IRetrieveCommand handler = RecallStatusFactory.Instance.GetRecallHandler(deviceType, _commsConnection);

            if (handler != null)
            {
                RetrieveDeviceMsg msg = new RetrieveDeviceMsg
                {
                    StartUid = action.DeviceUid,
                    EndUid = ControlHelper.ParseParameter(action.ExtraParameters, ActionParameterType.EndDeviceUid)
                };

                await handler.SetParameterAsync(msg);

                var errorCode = await handler.ExecuteCommandAsync();
                if (errorCode != ErrorCode.Success)
                {
                    await SendNotificationToastMsg(action);
                }
            }
        }

        await RaiseRequestingEventAsync(requestInfo, EventCode.TaskCompletedEvent);
        
    }

    private async Task SendNotificationToastMsg(DeviceCommandAction action)
    {
        // Actions without a positive UserId fail silently.
        if (action.UserId > 0)
        {
            await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg
            {
                UserId = action.UserId,
                TenantId = action.TenantId,
                ResourceTextMessage = $"Failed to send \"{action.CommandText}\" command to controller",
            });
        }
    }

    
    private async Task ProcessSendData(DeviceActionMsg requestInfo)
    {
        // A null or empty action list does nothing.
        if (requestInfo.Actions != null && requestInfo.Actions.Count > 0)
        {
            //ControlCommand.RetrieveDevice
            var matchedActions = GetTypeActions(requestInfo.Actions, ControlCommand.RetrieveDevice);
            if (matchedActions.Count > 0)
            {
                // The sub-message carries only ControllerId and the retrieve actions, so every
                // other field of the original is dropped.
                var _requestInfo = new DeviceActionMsg
                {
                    ControllerId = requestInfo.ControllerId,
                    Actions = matchedActions
                };
                await PerformStatusActionsAsync(_requestInfo);
            }

            // The inverted filter returns every non-retrieve action for the branch below.
            matchedActions = GetTypeActions(requestInfo.Actions, ControlCommand.RetrieveDevice, true);

            //ControlCommand.FirmwareUpgrade
            //ControlCommand.FirmwareUpgradeCancel
            foreach (var action in matchedActions)
            {
                if (action.ControlCommand == ControlCommand.FirmwareUpgrade)
                {
                    var firmwareUid = ControlHelper.ParseParameter(action.ExtraParameters, ActionParameterType.FirmwareUid);
                    // A firmware upgrade without a FirmwareUid parameter is skipped without a
                    // notification.
                    if (!string.IsNullOrEmpty(firmwareUid))
                    {
                        var downloadUrl =
                            await FirmwareServiceClient.FetchFirmwareContentAsync(firmwareUid);

                        await PanelCommsServiceClient.UpgradeFirmwareAsync(action.DeviceUid, downloadUrl);
                    }
                }

                else if (action.ControlCommand == ControlCommand.FirmwareUpgradeCancel)
                {
                    await PanelCommsServiceClient.CancelFirmwareUpgradeAsync(action.DeviceUid);
                }

                else
                {
                    var deviceType = UidHelper.GetDeviceType(action.DeviceUid);

                    IExecuteCommand handler = ControlFactory.Instance.GetControlHandler(deviceType, action.ControlCommand);

                    if (handler != null)
                    {
                        await handler.SetParameterAsync(_commsConnection, action);

                        var errorCode = await handler.ExecuteCommandAsync(_commsConnection);
                        if (errorCode != ErrorCode.Success)
                        {
                            await SendNotificationToastMsg(action);
                        }
                    }
                }
            }
        }
    }



    /// <summary>
    /// Raising events event
    /// </summary>
    private Task RaiseRequestingEventAsync(DeviceActionMsg requestInfo,
        EventCode eventCode = EventCode.RequestingEvent, string? reason = null)
    {
        // The event is attributed to the panel at address 0 of the request's controller.
        var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, requestInfo.ControllerId);
        var eventInfo = new EventCosInfo
        {
            DeviceUid = deviceUid,
            EventCode = eventCode,
            ControllerId = requestInfo.ControllerId,
            EventInfoData = new EventInfoData()
        };

        var deviceType = DeviceType.Panel;
        // ElementAt(0) throws on an empty list. The only caller passes a list with at least one
        // action.
        if (requestInfo.Actions.ElementAt(0) != null)
        {
            deviceType = UidHelper.GetDeviceType(requestInfo.Actions.ElementAt(0).DeviceUid);
        }

        // DeviceAddress carries the numeric device type value, not a real address.
        eventInfo.DeviceAddress = (int)deviceType;
        // When no reason is given, the device type name is used.
        reason ??= $"{deviceType}";

        eventInfo.EventInfoData.OtherInfo = reason;

        return EventServiceClient.RaiseEventAsync(eventInfo, 90);
    }

    
}
