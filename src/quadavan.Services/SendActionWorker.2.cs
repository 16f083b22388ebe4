/*
 * Drains queued SendAction requests for one panel uid and carries them out over the worker's comms
 * connection. ReadStatus actions run first through recall handlers, between requesting and success
 * events. Upgrade and cancel actions go to the firmware and panel comms clients, and the rest go
 * to control handlers, with a toast on error. ReadStatus requests that meet an offline controller
 * are kept in a static per-controller cache shared by all SendActionWorkers. They are replayed
 * when a run finds no queued rows and that controller is online. A non-status action meeting an
 * offline controller stops the run and leaves its row in the table.
 */
using System.Linq;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services.Controls;
using quadavan.Services.RecallStatus;

namespace quadavan.Services;

internal class SendActionWorker :TaskWorkerBase, IWorkerTask 
{
   public SendActionWorker(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs): base(panelUid, commsConnection, tcs)
   {
   }

   //here we cache unattended command action
   //we try to update all controller status to refelct accurate state
   //Dictionary<controllerId, RequestQueue list> will have all unattended command action, 
   //once the controller is online again we became an commands
   static Dictionary<int, List<RequestQueue>> _updateAllDeviceStatusSavedCmds = new();
   /// <summary>
   /// Loops over batches of SendAction rows for _uid until none are left, an offline controller
   /// blocks a non-status action, the cache replay finishes, or an exception occurs;
   /// OnTaskCompleted is then raised.
   /// </summary>
   protected override async Task QueWorkerTask()
   {
      OnTaskStart(new WorkerStartedEventArgs(_tcs));
      _tokenSource.Token.ThrowIfCancellationRequested();
      var moreToDo = true;
      const int recordLimit = 10; //we do not want to load too many records in memory
      var erc = ErrorCode.Ok;

      while (moreToDo)
      {
         using (var db = quadavanServiceDbContext.CreateDbContext())
         {
            try
            {
               var requestToDos = db.RequestQueues.Where(req => req.RequestType == (int)RequestTypes.SendAction && req.DeviceUid == _uid);
               if (requestToDos.Any())
               {
                  var requests = requestToDos.OrderBy(e => e.RequestType).Take(recordLimit).ToArray();
                  foreach (var req in requests)
                  {
                     var cmdReq = JsonSerializer.Deserialize<DeviceActionMsg>(req.RequestInfo);
                     // TimeStamped is compared in ticks of 100 ns against DateTime.UtcNow. An
                     // expired request is skipped, and because erc is unchanged its row is still
                     // deleted below.
                     if (
                        ((DateTime.UtcNow.Ticks - cmdReq.TimeStamped) < UidHelper.ExpiryTimePanelRequest)
                        )
                     {
                        await ProcessSendData(cmdReq);

                        var controllerId = UidHelper.GetControllerId(req.DeviceUid);
                        // if we could not open device it means controller som wrong
                        // cache status action for each device so that retry if find controllers online again
                        if (_commsConnection.ControllerId == controllerId && !_commsConnection.IsOnline())
                        {
                           // The cached item is the RequestQueue entity itself. The row may still
                           // be deleted from the table, so the cache is the only remaining copy.
                           if (cmdReq.Actions.Any(x => x.ControlCommand == ControlCommand.ReadStatus))
                           {
                              //update controller status cmd request cache
                              if (_updateAllDeviceStatusSavedCmds.ContainsKey(controllerId))
                              {
                                  _updateAllDeviceStatusSavedCmds[controllerId].Add(req);
                              }
                              else
                              {
                                  _updateAllDeviceStatusSavedCmds.TryAdd(controllerId, new List<RequestQueue>(){req});
                              }
                           }
                           // A request that mixes status and non-status actions is both cached and
                           // kept in the table.
                           if (cmdReq.Actions.Any(x => x.ControlCommand != ControlCommand.ReadStatus))
                           {
                              erc = ErrorCode.DeviceOffline;
                           }
                         }
                     }

                     // erc becomes DeviceOffline when a non-status command hit an offline
                     // controller; that row is kept for a later run.
                     if (erc != ErrorCode.DeviceOffline)
                     {
                        //do not remove record if only device offline
                        db.RequestQueues.Remove(req); // set to completed
                        db.SaveChanges();
                     }
                     else
                     {
                        //break loop if panel offline
                        //stop this run; the kept record is retried on a later run
                        moreToDo = false;
                        break;
                     }
                  }
               }
               else if( _updateAllDeviceStatusSavedCmds.ContainsKey( _commsConnection.ControllerId ) && _commsConnection.IsOnline())
               {
                  
                    var controllerCloseCmds = _updateAllDeviceStatusSavedCmds[_commsConnection.ControllerId];
                    var processedCmds = new List<RequestQueue>();
                    foreach (var item in controllerCloseCmds)
                    {
                        var cmdReq = JsonSerializer.Deserialize<DeviceActionMsg>(item.RequestInfo);
                        await ProcessSendData(cmdReq);
                        // An item is dropped from the cache only if the connection is still online
                        // after replaying it; otherwise it is kept for a later run.
                        if (_commsConnection.IsOnline())
                        {
                            processedCmds.Add(item);
                        }
                    }

                    foreach (var item in processedCmds)
                    {
                        controllerCloseCmds.Remove(item);
                    }
                    
                    //update cached list 
                    _updateAllDeviceStatusSavedCmds[_commsConnection.ControllerId] = controllerCloseCmds;
                    // An empty list is removed so that ContainsKey is false on later runs and the
                    // replay branch is skipped.
                    if (_updateAllDeviceStatusSavedCmds[_commsConnection.ControllerId].Count() == 0)
                    {
                        //job done lets remove it from cache
                        _updateAllDeviceStatusSavedCmds.Remove(_commsConnection.ControllerId);
                    }
                  // This break leaves the while loop, so a replay happens at most once per run.
                  break; //exit loop
               }
               else
               {
                  moreToDo = false;
               }

               if (_tokenSource.Token.IsCancellationRequested)
               {
                  moreToDo = false;
                  _tokenSource.Token.ThrowIfCancellationRequested();
               }
            }
            catch (Exception ex)
            {
               moreToDo = false; //reset to false so that exit loop
               _logger.LogWarning("Failed to ProcessSendData " + ex.Message);
            }
         }
      }

      OnTaskCompleted(new WorkerEventArgs(_uid)); // Task completed
   }
   
   /// <summary>
   /// Filters actions by command. With inverted false it keeps matches, and with true it keeps the
   /// rest. For example, [ReadStatus, Upgrade, ReadStatus] gives [ReadStatus, ReadStatus], or
   /// [Upgrade] when inverted.
   /// </summary>
   private IList<DeviceCommandAction> GetTypeActions(IList<DeviceCommandAction> actions,ControlCommand controlCommand, bool inverted=false)
   {
      IList<DeviceCommandAction> groupedActions = new List<DeviceCommandAction>();
      foreach (var action in actions)
      {
         if ((action.ControlCommand == controlCommand)!= inverted)
         {
            groupedActions.Add(action);
         }
      }

      return groupedActions;
   }
   

   /// <summary>
   /// Each status action becomes a RetrieveDeviceMsg from its DeviceUid to the EndDeviceUid parsed
   /// from ExtraParameters. Actions without a recall handler are skipped. The success event is
   /// raised even when some handlers fail; those failures only produce toasts.
   /// </summary>
   private async Task PerformStatusActionsAsync(DeviceActionMsg requestInfo)
   {
      await RaiseRequestingEventAsync(requestInfo, EventCode.ReqRetrieveDeviceConfigData);
      foreach (var action in requestInfo.Actions)
      {
         var deviceType = UidHelper.GetDeviceType(action.DeviceUid);
         var handler = RecallStatusFactory.Instance.GetRecallHandler(deviceType, _commsConnection);
         if (handler != null)
         {
            var retrieveDeviceMsg = new RetrieveDeviceMsg()
            {
               StartUid = action.DeviceUid,
               EndUid = ControlHelper.ParseParameter(action.ExtraParameters, ActionParameterType.EndDeviceUid)
            };
            await handler.SetParameterAsync(retrieveDeviceMsg);
            var erc = await handler.ExecuteCommandAsync();
            if (erc != ErrorCode.Ok)
               await SendNotificationToastMsg(action);
         }
      }

      await RaiseRequestingEventAsync(requestInfo, EventCode.ReqRetrieveDeviceConfigDataSuccess);

   }

   /// <summary>
   /// A toast is sent only when the action carries a positive UserId; other failures are silent
   /// apart from the handler's own result.
   /// </summary>
   private async Task SendNotificationToastMsg(DeviceCommandAction item)
   {
      if (item.UserId > 0)
         await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg()
         {
            UserId = item.UserId,
            TenantId = item.TenantId,
            ResourceTextMessage = "Failed to send \"" + item.CommandText + "\" command to controller"
         });
   }

   /// <summary>
   /// All ReadStatus actions run as one batch before the other actions, which then run one by one
   /// in their original order.
   /// </summary>
   private async Task ProcessSendData(DeviceActionMsg requestInfo)
   {
      
      if (requestInfo.Actions != null)
      {
         var statusActions = GetTypeActions(requestInfo.Actions, ControlCommand.ReadStatus);
         if (statusActions.Count > 0) //status actions starts with status
         {
            await PerformStatusActionsAsync(new DeviceActionMsg()
            {
               ControllerId = requestInfo.ControllerId,
               Actions = statusActions
            });
         }

         var opsActions = GetTypeActions(requestInfo.Actions, ControlCommand.ReadStatus, true); //exit all status action commands
         foreach (var actionItem in opsActions)
         {
            if (actionItem.ControlCommand == ControlCommand.Upgrade)
            {
               var firmwareKey = ControlHelper.ParseParameter(actionItem.ExtraParameters,
                  ActionParameterType.FirmwareKey);
               // An upgrade without a FirmwareKey parameter is skipped without a toast or event.
               if(!string.IsNullOrEmpty(firmwareKey))
               {
                  //parse upgrade firmware request
                  var content = await FirmwareServiceClient.FetchFirmwareContentAsync(firmwareKey);
                  await PanelCommsServiceClient.UpgradeFirmwareAsync(actionItem.DeviceUid, content);
               }
            }
            else if (actionItem.ControlCommand == ControlCommand.CancelUpgrade)
            {
               await PanelCommsServiceClient.CancelFirmwareUpgradeAsync(actionItem.DeviceUid);
            }
            else
            {
               var deviceType = UidHelper.GetDeviceType(actionItem.DeviceUid);
               // Handlers come from ControlFactory by device type and command. Commands with no
               // handler are skipped, and a non-Ok result triggers a toast to the requesting user.
               var handler = ControlFactory.Instance.GetControlHandler(deviceType, actionItem.ControlCommand);
               if (handler != null)
               {
                  await handler.SetParameterAsync(_commsConnection, actionItem);
                  var erc = await handler.ExecuteCommandAsync(_commsConnection);
                  if (erc != ErrorCode.Ok)
                     await SendNotificationToastMsg(actionItem);
               }
            }
         }
      }
   }

   /// <summary>
   /// Builds an event for the controller's panel uid (Panel, address 0). DeviceAddress carries the
   /// first action's device type as an int, and OtherInfo defaults to that type's name when no
   /// reason is given. The event task is returned without being awaited here.
   /// </summary>
   Task RaiseRequestingEventAsync(DeviceActionMsg requestInfo, EventCode eventCode = EventCode.ReqRetrieveDeviceConfigData, string reason = null)
   {
      var uid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, requestInfo.ControllerId);
      var eventCosInfo = new EventCosInfo()
      {
         DeviceUid = uid,
         EventCode = eventCode, //command issue event
         ControllerId = requestInfo.ControllerId, //controller
         EventInfoData = new EventInfoData()
      };
            
      //log first action device
      var deviceType = DeviceType.Panel;
      DeviceCommandAction action = requestInfo.Actions.ElementAt(0);
      if ( action != null) //just log device type to indicate some action occurred
      {
         deviceType = UidHelper.GetDeviceType(requestInfo.Actions.ElementAt(0).DeviceUid);
      }
      eventCosInfo.DeviceAddress  = (int)deviceType;

      if (reason == null)
      {
         reason = $"{deviceType}";
      }
      eventCosInfo.EventInfoData.OtherInfo = reason;
      return EventServiceClient.RaiseEventAsync(eventCosInfo);
   }
}
