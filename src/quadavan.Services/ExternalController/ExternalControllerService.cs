/*
 * Singleton that accepts external controller WebSocket connections and routes work to them from a
 * RabbitMQ queue. The first connection registers the service with the distribution service and
 * starts the queue receiver and a keep-alive timer. Each connection is then validated by its first
 * message, given an ExternalApiDriver keyed by uid, and registered against the queue. Queue
 * messages either send one device command through the matching driver or start an
 * ExternalApiWorker that drains that controller's stored requests, with at most one worker per
 * panel uid.
 */
using Abp.Configuration;
using Abp.Dependency;
using Microsoft.Extensions.Caching.Distributed;
using RabbitMQ.Client.Events;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using quadavan.Services;
using quadavan.ExternalApiDtos;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Microsoft.Extensions.Logging;

#nullable disable warnings

namespace quadavan.ExternalController;

public class ExternalControllerService : UmsServiceBase, IExternalControllerService, ISingletonDependency
{
   /// <summary>
   /// Milliseconds; the timer is one-shot and re-armed after each keep-alive, so calls never
   /// overlap.
   /// </summary>
   private static readonly int KeepAliveInterval = 5000;

   private readonly ILogger<ExternalControllerService> _logger;
   private readonly IDistributedCache _distributedCache;
   private System.Threading.Timer _keepAliveTimer;

   private ConcurrentDictionary<string, IExternalApiComms> _drivers = new ConcurrentDictionary<string, IExternalApiComms>();
   private ConcurrentDictionary<string, IWorkerTask> _workerTasks = new ConcurrentDictionary<string, IWorkerTask>();

   public ExternalControllerService(ILogger<ExternalControllerService> logger, IDistributedCache distributedCache) : base(null, false)
   {
      _logger = logger;
      _distributedCache = distributedCache;
   }

   async Task StartAsync()
   {
      var registerResult = await ServiceDistributionClient.RegisterPanelServiceAsync(1000);
      var registered = JsonSerializer.Deserialize<ServiceRegisterResponseMsg>(registerResult)!;

      await SetupRabbitReceiver(registered.QueueName);
      // Due time 5000 with period 0 fires once; OnTimerActivated re-arms it.
      _keepAliveTimer = new System.Threading.Timer(OnTimerActivated, null, KeepAliveInterval, 0);
   }

   async void OnTimerActivated(Object state)
   {
      try
      {
         await ServiceDistributionClient.KeepAliveAsync(_rmq.QueueName);
      }
      catch (Exception e)
      {
         _logger.LogInformation(e.ToString());
      }
      // Re-armed even when the keep-alive throws, so one failure does not stop later attempts.
      _keepAliveTimer.Change(KeepAliveInterval, 0);
   }

   public async Task<string> HandleDeviceCommandAction(DeviceCommandAction deviceCommandAction)
   {
      string replyStr = string.Empty;
      // The driver is found by the controller id encoded in the device uid; with no connected
      // driver the empty reply is returned.
      var connId = deviceCommandAction.DeviceUid.GetControllerId();
      var commsConnection = GetDriverComms(connId);
      if (commsConnection != null)
      {
         var msg = new ApiMessage<DeviceCommandAction>(ApiMessageType.Action);
         msg.Body = deviceCommandAction;
         replyStr = await commsConnection.SendApiMessageAsync(msg);
      }
      return replyStr;
   }

   protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
   {
      var jsonString = System.Text.Encoding.UTF8.GetString(ea.Body.ToArray());
      _logger.LogInformation("OnMessageReceived " + jsonString);

      // Parsed first as a generic message to read the header type, then parsed again with the body
      // type the branch needs.
      var rmq = JsonSerializer.Deserialize<IpcMsg<object>>(jsonString);
      string replyStr = string.Empty;
      if (rmq.Header.MessageType == 7)
      {
         var jsonData = JsonSerializer.Deserialize<IpcMsg<DeviceCommandAction>>(jsonString);
         replyStr = await HandleDeviceCommandAction(jsonData.Body);
      }
      else if (rmq.Header.MessageType == 8)
      {
         var jsonData = JsonSerializer.Deserialize<IpcMsg<SendConfigMsg>>(jsonString);
         TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
         var controllerId = jsonData.Body.DeviceUid.GetControllerId();
         // Only a positive controller id starts a worker; the await returns once the worker has
         // started, not when it has drained its queue.
         if (controllerId > 0)
            await StartWorkerProcessAsync(controllerId, jsonData.Body, tcs);
      }

      // A reply is sent for every message; with the driver used here it is empty in every branch.
      await _rmq.ReplyToClient(ea, replyStr);
   }

   private IExternalApiComms GetDriverComms(int controllerId)
   {
      // Linear scan. With no match, FirstOrDefault yields a default pair whose Value is null,
      // which callers test for; if several uids share a controller id, the first one enumerated
      // wins.
      return _drivers.FirstOrDefault((conn) => conn.Value.ControllerId == controllerId).Value;
   }

   public async Task StartExternalApi(WebSocket webSocket, TaskCompletionSource<object> tcs)
   {
      // Queue registration and the keep-alive start happen on the first connection that finds _rmq
      // null.
      if (_rmq == null)
      {
         await StartAsync();
      }
      string uId = await ValidateConnection(webSocket);
      if (!string.IsNullOrEmpty(uId))
      {
         // A reconnect with the same uid cancels and replaces the previous driver, whose receive
         // loop then ends and completes its own source.
         if (_drivers.ContainsKey(uId))
         {
            _drivers.TryRemove(uId, out IExternalApiComms? idc);
            if (idc != null)
               idc.CancelTask();
         }
         var driver = new ExternalApiDriver(uId, _logger, webSocket, tcs);
         driver.TaskCompleted += Driver_TaskCompleted;
         _drivers.TryAdd(uId, driver);
         var controllerId = uId.GetControllerId();
         // The registration key is the controller id followed by ":0"; a false reply cancels the
         // new driver's receive loop.
         if (!bool.Parse(await ServiceDistributionClient.RegisterPanelConnectionAsync($"{controllerId}:0", _rmq.QueueName)))
         {
            driver.CancelTask();
         }
      }
      else
      {
         // Failed validation completes the caller's source with false, and no driver is created.
         tcs.SetResult(false);
      }
   }

   private void Driver_TaskCompleted(object sender, ApiEventArgs e)
   {
      // Only logs; the dictionary entry goes away only when a later connection with the same uid
      // replaces it.
      _logger.LogInformation("Driver_TaskCompleted {id}", e.ApiUid);
   }

   private async Task<string> ValidateConnection(WebSocket webSocket)
   {
      var buffer = new byte[1024 * 4];
      // A single receive of at most 4096 bytes. Unlike the driver loop, fragments are not
      // gathered, so the opening request must fit in one read.
      WebSocketReceiveResult receiveResult = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
      if (!receiveResult.CloseStatus.HasValue)
      {
         try
         {
            var jsonString = System.Text.Encoding.UTF8.GetString(buffer, 0, receiveResult.Count);
            _logger.LogInformation("Websocket received {length} bytes", receiveResult.Count);
            var openConnData = JsonSerializer.Deserialize<OpenConnectionRequest>(jsonString);
            // The API key from the opening request selects the panel; an empty result leaves the
            // connection unvalidated.
            var panelInfoResult = await DataServiceClient.GetPanelDataAsync(openConnData!.ApiKey);
            if (!string.IsNullOrEmpty(panelInfoResult))
            {
               var datajson = Encoding.UTF8.GetBytes(panelInfoResult);
               var controllerInfo = JsonSerializer.Deserialize<PanelData>(datajson);

               // The panel data JSON is sent back to the client before the uid is returned.
               await webSocket.SendAsync(new ArraySegment<byte>(datajson, 0, datajson.Length), WebSocketMessageType.Text, true, CancellationToken.None);
               if (controllerInfo is not null)
               {
                  return controllerInfo.DeviceUid;
               }
            }
         }
         catch (Exception e)
         {
            _logger.LogInformation(e.ToString());
         }
      }

      // Null on a close frame, parse failure, unknown key or null panel data; the caller treats
      // null and empty alike.
      return null;
   }

   Task<string> StartWorkerProcessAsync(int controllerId, SendConfigMsg msgBody, TaskCompletionSource<string> tcs)
   {
      // Workers are keyed by the panel uid built from the controller id, so each controller has at
      // most one running worker.
      var panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);

      // If a worker already exists or no driver is connected, the source completes at once with an
      // empty string.
      if (!_workerTasks.ContainsKey(panelUid))
      {
         var comms = GetDriverComms(controllerId);
         if (comms != null)
         {
            var task = new ExternalApiWorker(panelUid, comms, tcs, _logger);
            task.TaskCompleted += WorkerTaskCompleted;
            task.TaskStarted += WorkerTaskStarted;
            if (_workerTasks.TryAdd(panelUid, task))
            {
               // The source completes later, when the worker raises TaskStarted.
               task.StartTask();
            }
            else
            {
               tcs.SetResult("Failed to start External API WorkTask");
            }
         }
         else
         {
            tcs.SetResult(String.Empty);
         }
      }
      else
      {
         tcs.SetResult(String.Empty);
      }
      return tcs.Task;
   }

   private void WorkerTaskStarted(object sender, WorkerStartedEventArgs e)
   {
      e.Cts?.SetResult("WorkerTaskStarted");
   }

   private void WorkerTaskCompleted(object sender, WorkerEventArgs e)
   {
      var panelUid = e.DeviceUid;
      // Removing the entry lets the next config message for this panel start a fresh worker.
      if (_workerTasks.ContainsKey(panelUid))
      {
         _workerTasks.TryRemove(panelUid, out IWorkerTask tmp);
      }
   }
}
