/*
 * Drains the queued device requests stored for one panel uid and sends their actions through that
 * panel's WebSocket driver. StartTask runs the drain on the thread pool. The drain raises
 * TaskStarted first, then reads matching queue rows in batches of 100 ordered by id. It sends the
 * actions of requests no older than five minutes and deletes every loaded row, whether sent or
 * expired. TaskCompleted is raised once the loop ends, including after cancellation or failure.
 */
using Abp.Domain.Repositories;
using Abp.Runtime.Caching;
using Microsoft.EntityFrameworkCore;
using System.Net.WebSockets;
using System.Text.Json;
using quadavan.Services;
using quadavan.EntityFrameworkCore;
using quadavan.ExternalApiDtos;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Entities;
using Microsoft.Extensions.Logging;

namespace quadavan.ExternalController;

#nullable disable warnings
class ExternalApiWorker : IWorkerTask
{
   public event EventHandler<WorkerEventArgs> TaskCompleted;
   public event EventHandler<WorkerStartedEventArgs> TaskStarted;
   protected string _uid;
   protected IExternalApiComms _commsConnection;
   /// <summary>
   /// Completed by the owner's TaskStarted handler, not by this class.
   /// </summary>
   protected TaskCompletionSource<string> _tcs;
   protected CancellationTokenSource _tokenSource = new CancellationTokenSource();
   private readonly ILogger _logger;

   public ExternalApiWorker(string panelUid, IExternalApiComms commsConnection, TaskCompletionSource<string> tcs, ILogger logger)
   {
      _tcs = tcs;
      _logger = logger;
      _uid = panelUid;
      _commsConnection = commsConnection;
   }

   public void StartTask()
   {
      Task.Factory.StartNew(QueWorkerTask, _tokenSource.Token);
   }

   private void QueWorkerTask()
   {
      OnTaskStart(new WorkerStartedEventArgs(_tcs));
      try
      {
      _tokenSource.Token.ThrowIfCancellationRequested();
      using var context = quadavanServiceDbContext.CreateDbContext();
      // Rows are only read and then removed explicitly, so automatic change detection is switched
      // off.
      context.ChangeTracker.AutoDetectChangesEnabled = false;
      bool loadMore = true;
      int loadBatchSize = 100;
      while (loadMore)
      {
         IList<int> forRemoval = new List<int>();
         var requests = context.RequestQueues
            .Where(re => re.RequestType == RequestQueueType.Device && re.DeviceUid == _uid)
            .OrderBy(e => e.Id)
            .Take(loadBatchSize)
            .ToList();
         // Because each pass deletes what it read, the next query returns the following batch; an
         // empty result ends the drain.
         if (!requests.Any())
         {
            break;
         }

         foreach (var request in requests)
         {
            var requestInfo = JsonSerializer.Deserialize<DeviceActionMsg>(request.RequestInfo);
            // Both values are ticks. 300 seconds is 3,000,000,000 ticks, so a request stamped 299
            // s ago is sent and one stamped 301 s ago is only deleted.
            var elapsedTime = DateTime.UtcNow.Ticks - requestInfo.TimeStamped;
            if (elapsedTime < TimeSpan.TicksPerSecond*300)
            {
               ProcessSendData(requestInfo);
            }
            forRemoval.Add(request.Id);
         }

         // Only the rows loaded for this pass are deleted.
         context.RequestQueues.RemoveRange(requests.ToArray());
         context.SaveChanges();
                  
         // Cancellation is checked only between batches, so a loaded batch is always processed and
         // saved first.
         if (_tokenSource.Token.IsCancellationRequested)
         {
            _tokenSource.Token.ThrowIfCancellationRequested();
         }
      }
      }
      finally
      {
         OnTaskCompleted(new WorkerEventArgs(_uid));
      }
   }

   /// <summary>
   /// Declared async void, so the drain loop does not wait for these sends; the driver's semaphore
   /// still lets only one send wait for a response at a time.
   /// </summary>
   private async void ProcessSendData(DeviceActionMsg requestInfo)
   {
      if (requestInfo.Actions != null)
      {
         foreach (var action in requestInfo.Actions)
         {
            action.DeviceUid.GetDeviceType();
            if (_commsConnection != null)
            {
               var apiMsg = new ApiMessage<DeviceCommandAction>(ApiMessageType.Action);
               apiMsg.Body = action;
               await _commsConnection.SendApiMessageAsync(apiMsg);
            }
         }
      }
   }

   protected virtual void OnTaskCompleted(WorkerEventArgs e)
   {
      _logger.LogInformation("TaskWorker complete");
      TaskCompleted?.Invoke(this, e);
   }

   protected virtual void OnTaskStart(WorkerStartedEventArgs e)
   {
      TaskStarted?.Invoke(this, e);
   }

   public void CancelTask()
   {
      _tokenSource.Cancel();
   }
}
