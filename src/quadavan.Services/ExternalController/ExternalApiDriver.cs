/*
 * Drives one validated WebSocket connection. A background receive loop, started by the
 * constructor, reads whole JSON messages, hands responses to a waiting sender and forwards event
 * messages to the event service. SendApiMessageAsync lets one caller at a time send a numbered
 * message and wait up to ten seconds for the matching response, which the loop signals through a
 * semaphore that starts at zero. When the loop ends by close, cancellation or error, the caller's
 * completion source is set to true and TaskCompleted is raised.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Abp.Dependency;
using quadavan.ExternalApiDtos;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using ScpEngine.Messages;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace quadavan.ExternalController;

#nullable disable warnings
class ExternalApiDriver : IExternalApiComms
{
   /// <summary>
   /// Incremented before each send; the receive loop compares incoming response numbers against its
   /// current value.
   /// </summary>
   private int _sequenceNumber = 0;
   /// <summary>
   /// Starts at zero, so a sender blocks until the receive loop releases it for a matching
   /// response.
   /// </summary>
   private readonly SemaphoreSlim _wsSemaphore;
   /// <summary>
   /// Count of one: at most one send is waiting for a response at any time.
   /// </summary>
   private readonly SemaphoreSlim _inProgressSemaphore;
   private readonly string _uId;
   private readonly ILogger _logger;
   private readonly WebSocket _webSocket;
   private readonly TaskCompletionSource<Object> _tcs;
   /// <summary>
   /// Written by the receive loop just before it releases _wsSemaphore, and read by the sender
   /// after that release.
   /// </summary>
   private ResponseMsg _respondedMsg;

   public event EventHandler<ApiEventArgs> TaskCompleted;


   private CancellationTokenSource _tokenSource = new CancellationTokenSource();

   public int ControllerId { get; }

   public ExternalApiDriver(string uid, ILogger logger, WebSocket webSocket, TaskCompletionSource<Object> tcs)
   {
      _wsSemaphore = new SemaphoreSlim(0);
      _inProgressSemaphore = new SemaphoreSlim(1);
      _uId = uid;
      _logger = logger;
      _webSocket = webSocket;
      _tcs = tcs;
      ControllerId = uid.GetControllerId();
      // The receive loop runs from construction, so the socket must already be open and past
      // validation.
      Task.Factory.StartNew(RunTask, CancellationToken.None);
   }

   private async Task RunTask()
   {
      try
      {
         _tokenSource.Token.ThrowIfCancellationRequested();
         // Reads into this 4096-byte buffer are gathered until the end of the message, so longer
         // messages are parsed whole.
         var buffer = new byte[1024 * 4];
         while (!_tokenSource.IsCancellationRequested)
         {
            WebSocketReceiveResult receiveResult;
            var message = new List<byte>();
            do
            {
               receiveResult = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _tokenSource.Token);
               message.AddRange(new ArraySegment<byte>(buffer, 0, receiveResult.Count));
            } while (!receiveResult.EndOfMessage && !receiveResult.CloseStatus.HasValue);
            // A close frame ends the loop without parsing what was gathered for that message.
            if (receiveResult.CloseStatus.HasValue)
            {
               break;
            }

            var jsonString = System.Text.Encoding.UTF8.GetString(message.ToArray());
            _logger.LogDebug("Websocket data received: {data}", jsonString);
            var apiHeader = JsonSerializer.Deserialize<ApiMessageHeader>(jsonString);
            if (apiHeader.MessageType == ApiMessageType.Response)
            {
               // A response whose number differs from the latest send is ignored, so a reply
               // carrying an earlier number never wakes the current sender.
               if (apiHeader.SequenceNumber == _sequenceNumber)
               {
                  _respondedMsg = JsonSerializer.Deserialize<ResponseMsg>(jsonString);
                  _wsSemaphore.Release();
               }
            }
            else if (apiHeader.MessageType == ApiMessageType.Event)
            {
               var evtMsg = JsonSerializer.Deserialize<EventCosInfo>(jsonString);
               // Stamped with the id derived from this driver's uid, replacing any value the
               // message carried.
               evtMsg.ControllerId = ControllerId;
               await EventServiceClient.RaiseEventAsync(evtMsg, true);
            }
         }
      }
      catch (Exception ex)
      {
         // Cancellation through CancelTask surfaces here as an exception, so that path also
         // reaches OnTaskCompleted.
         _logger.LogWarning("Receive loop ended: " + ex.Message);
      }
      OnTaskCompleted(new ApiEventArgs(_uId));
   }

   private void OnTaskCompleted(ApiEventArgs e)
   {
      _logger.LogInformation($"{this} driver OnTaskCompleted {e.ApiUid}");
      // Completes the source handed in by whoever opened the socket, with true.
      _tcs.SetResult(true);
      TaskCompleted?.Invoke(this, e);
   }

   public void CancelTask()
   {
      _tokenSource.Cancel();
   }

   public async Task<string> SendApiMessageAsync<TValue>(ApiMessage<TValue> value)
   {
      await _inProgressSemaphore.WaitAsync();
      try
      {
         // The header's sequence number is bumped before serializing, and the receive loop accepts
         // only a response with this new value.
         var msg = value;
         ((ApiMessageHeader)msg).SequenceNumber = ++_sequenceNumber;
         var buffer = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));
         await _webSocket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, _tokenSource.Token);
         // Waits at most 10000 ms; a cancelled token throws instead and lands in the catch block.
         var signalled = await _wsSemaphore.WaitAsync(10000, _tokenSource.Token);
         if (signalled)
         {
            _logger.LogInformation($"SendApiMessageAsync response: {_respondedMsg.ResponseCode} ");
         }
         else
         {
            //Timeout; finally releases for next command 
            _logger.LogWarning("SendApiMessageAsync timed out waiting for response");
         }
      }
      catch (Exception e)
      {
         _logger.LogWarning("Faield to send " + e.Message);
      }
      finally
      {
         // Releases exactly once per acquired slot, so the count never rises above one.
         _inProgressSemaphore.Release();
      }
      // The response is only logged; every path returns an empty string.
      return string.Empty;
   }
}
