/*
 * Queues retrieve requests for a panel and drains them in a background worker.
 * RetrieveConfigDataHandler decodes a UTF-8 JSON IpcMsg carrying a RetrieveDeviceMsg and takes the
 * controller id from StartUid. Unless the start device is a RetrievePanel, it writes a Retrieve
 * row into the RequestQueue table under that controller's panel uid, then hands off to the base
 * class to start a worker. RetrieveDataWorker reads Retrieve and Recall rows for its panel uid
 * from that table in batches and runs each through a retrieve or recall handler chosen by device
 * type. It deletes rows whose result is accepted and raises start and end events around the run.
 */
using System.Text;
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
using quadavan.Services.RecallStatus;
using quadavan.Services.RetrieveConfig;
using RetrieveDeviceConfigMsg = quadavan.ServiceCore.Messages.RetrieveDeviceMsg;


namespace quadavan.Services;

internal class RetrieveConfigDataHandler: CommsHandlerBase, IProcessPanelRequest
{
   public RetrieveConfigDataHandler(IPanelComms panelComms): base(panelComms)
   {
      _maxTasksAllowed = 5; //only 5 retrieve tasks allowed at time, the rest will be queued
   }
   
   
   
   private async Task<string> StartWorkerProcessAsync(int controllerId, RetrieveDeviceConfigMsg msgBody, TaskCompletionSource<string> tcs)
   {
      // A request that starts at a RetrievePanel is not stored here; only other start devices get
      // a queue row before the worker is started.
      if (UidHelper.GetDeviceType(msgBody.StartUid) != DeviceType.RetrievePanel)
      {
         // Queue rows are keyed by the controller's panel uid (device type Panel, address 0),
         // which is the uid RetrieveDataWorker filters on.
         var uid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);
         using (quadavanDbContext dbContext = quadavanServiceDbContext.CreateDbContext())
         {
            //save request to data base
            dbContext.Add(new RequestQueue()
            {
               DeviceUid = uid,  //panel uid
               RequestType = (short)RequestTypes.Retrieve, //retrieve
               RequestInfo = JsonSerializer.Serialize(msgBody)
            });
            dbContext.SaveChanges();
         }
      }
      // Start the worker and await its completion
      return await base.StartWorkerProcessAsync(controllerId, tcs);;
   }
   
   public async Task<string> ProcessDataRequestAsync(byte[] request)
   {
      string response = string.Empty;
      var message = Encoding.UTF8.GetString(request);
      var ipcMsg = JsonSerializer.Deserialize<IpcMsg<RetrieveDeviceConfigMsg>>(message);
      var msgBody = ipcMsg.Body;
      var controllerId = UidHelper.GetControllerId(msgBody.StartUid);
      // Uids that give no positive controller id are ignored, and the caller gets an empty string.
      if (controllerId > 0)
      {
         // Create a TaskCompletionSource for the worker to signal completion
         TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
         // The string returned by the base worker start is passed back unchanged as the IPC
         // response.
         response = await StartWorkerProcessAsync(controllerId, msgBody, tcs);
      }
      
      return response;
   }

   /// <summary>
   /// Called by the base class to build the worker for a panel uid; each RetrieveConfigDataHandler
   /// produces RetrieveDataWorker instances.
   /// </summary>
   protected override IWorkerTask CreateWorkerTask(string panelUid, ICommsConnection commsConnection,
      TaskCompletionSource<string> tcs)
   {
      return new RetrieveDataWorker(panelUid, commsConnection, tcs);
   }
}

internal class RetrieveDataWorker :TaskWorkerBase, IWorkerTask 
{
   public RetrieveDataWorker(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs): base(panelUid, commsConnection, tcs)
   {
   }
   
   
   /// <summary>
   /// Runs one drain of the Retrieve and Recall queue for _uid, bracketed by a start event and
   /// exactly one end event unless cancellation is already requested before the loop.
   /// </summary>
   protected override async Task QueWorkerTask()
   {
      OnTaskStart(new WorkerStartedEventArgs(_tcs));
      const EventCode startEvent = EventCode.UpLoadDeviceConfigData; 
      const EventCode endEvent  = EventCode.UpLoadDeviceConfigCompleted; 
      
      var eventCosInfo = new EventCosInfo()
      {
         DeviceUid = _uid,
         EventCode = startEvent, //command issue event
         ControllerId = UidHelper.GetControllerId(_uid), //controller
         EventInfoData = new EventInfoData()
      };
      await EventServiceClient.RaiseEventAsync(eventCosInfo);
      
      // This check is outside the try, so a cancellation at this point leaves the method without
      // raising the end event or OnTaskCompleted.
      _tokenSource.Token.ThrowIfCancellationRequested();
      var moreToDo = true;
      var recordLimit = 10;
      var erc = ErrorCode.Ok;

      while (moreToDo)
      {
         short retrieveType = (short)RequestTypes.Retrieve;
         short recallType = (short)RequestTypes.Recall;
         using (var db = quadavanServiceDbContext.CreateDbContext())
         {
            try
            {
               // Each pass opens a fresh DbContext and reads at most recordLimit rows (10) in Id
               // order, so older requests run first and removed rows are not read again.
               var requestToDos = db.RequestQueues.Where(req =>
                  (req.RequestType == retrieveType || req.RequestType == recallType) && req.DeviceUid == _uid);
               if (requestToDos.Any())
               {
                  var requests = requestToDos.OrderBy(e => e.Id).Take(recordLimit).ToArray();
                  foreach (var req in requests)
                  {
                     if (req.RequestType == retrieveType)
                     {
                        erc = await ProcessRetrieveData(
                           JsonSerializer.Deserialize<RetrieveDeviceConfigMsg>(req.RequestInfo));
                     }
                     else
                     {
                        erc = await ProcessRecallData(
                           JsonSerializer.Deserialize<RetrieveDeviceConfigMsg>(req.RequestInfo));
                     }

                     // These results all delete the row. Every one except DataModeChanged is then
                     // reset to Ok so the batch continues. For example, if rows A, B and C return
                     // Ok, PanelOffline and Timeout, A and B are deleted, and C stays queued with
                     // erc set to Timeout.
                     if (erc == ErrorCode.Ok || erc == ErrorCode.PanelOffline || erc == ErrorCode.PanelReset ||
                         erc == ErrorCode.DataModeChanged || erc == ErrorCode.InvalidParameter)
                     {
                        //if only panel is offline or input parameter is incorrect then depending of device uid panel or retrieve panel we do not remove the scheduler task
                        //user will need to passcode to update the data in retrieve panel               
                        db.RequestQueues.Remove(req); // set to completed
                        db.SaveChanges();
                        if (erc != ErrorCode.DataModeChanged)
                           erc = ErrorCode.Ok; // reset error code to Ok
                     }

                     // Any result still not Ok ends the whole drain, and erc keeps that code for
                     // the end event; this covers DataModeChanged and errors outside the list.
                     if (erc != ErrorCode.Ok)
                     {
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

               // The throw here is caught by the catch below, so a cancellation between batches
               // ends the loop and still raises the end event.
               if (_tokenSource.Token.IsCancellationRequested)
               {
                  moreToDo = false;
                  _tokenSource.Token.ThrowIfCancellationRequested();
               }
            }
            catch (Exception ex)
            {
               // After an exception erc keeps the last handler result, so a failure that is not a
               // handler error can still be reported as completed.
               moreToDo = false; //something has gone wrong so lets exit
               _logger.LogWarning("Failed to ProcessRetrieveOrRecallData " + ex.Message);
            }
         }
      }

      
      // The same eventCosInfo is reused, so the end event keeps the start event's uid and
      // controller. On failure the error code name is placed in OtherInfo.
      if (erc == ErrorCode.Ok)
      {
         eventCosInfo.EventCode = endEvent;
      }
      else
      {
         eventCosInfo.EventCode = EventCode.DeviceOfflineDataUpLoadFailed;
         eventCosInfo.EventInfoData.OtherInfo= $"{erc}";
      }

      await EventServiceClient.RaiseEventAsync(eventCosInfo);

      OnTaskCompleted(new WorkerEventArgs(_uid)); // Task completed

   }

   private async Task<ErrorCode> ProcessRetrieveData(RetrieveDeviceConfigMsg requestInfo)
   {
      var deviceType = UidHelper.GetDeviceType(requestInfo.StartUid);
      // The handler is picked by the device type of StartUid and bound to this worker's
      // connection; SetParameterAsync must run before ExecuteCommandAsync.
      var handler = RetrieveConfigFactory.Instance.GetRetieveConfigHandler(deviceType,_commsConnection);
      if(handler!= null)
      {
         await handler.SetParameterAsync(requestInfo);
         return await handler.ExecuteCommandAsync();
      }
      _logger.LogWarning("Unsupported retrieve request for {type}", deviceType);
      // InvalidParameter is in the worker's delete list, so a request with no matching handler is
      // removed rather than retried.
      return ErrorCode.InvalidParameter;
   }

   private async Task<ErrorCode> ProcessRecallData(RetrieveDeviceConfigMsg requestInfo)
   {
      var deviceType = UidHelper.GetDeviceType(requestInfo.StartUid);
      // Recall requests follow the same steps as retrieve requests, but the handler comes from
      // RecallStatusFactory.
      var handler = RecallStatusFactory.Instance.GetRecallHandler(deviceType, _commsConnection);
      if (handler != null)
      {
         await handler.SetParameterAsync(requestInfo);
         return await handler.ExecuteCommandAsync();
      }
      _logger.LogWarning("Unsupported recall request for {type}", deviceType);
      return ErrorCode.InvalidParameter;
   }
}
