/*
 * Client side of request and reply over RabbitMQ. A request is published to an exchange with a
 * routing key, carrying a new CorrelationId and this instance's reply queue in ReplyTo. The caller
 * then awaits a TaskCompletionSource until the matching reply arrives or the timeout passes.
 * GetInstanceAsync caches instances per exchange type and routing key and calls ConnectAsync,
 * which creates the reply queue and its consumer before any send. _pendingRequests links the
 * sending path to the consumer callback.
 */
using RabbitMQ.Client;
using System.Text;
using RabbitMQ.Client.Events;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc
{
    /// <summary>
    /// RPC request that sends request and waits for response using Reply-To + CorrelationId pattern.
    /// Uses temporary reply queue for each request, enabling concurrent RPC calls.
    /// </summary>
    public class RmqRpcRequest : RmqIpc, IRmqRpcRequest
    {
        /// <summary>
        /// Shared by all callers and keyed "exchangeType:routingKey", for example
        /// "topic:alarm.request"; an entry is added only after a successful connect.
        /// </summary>
        private static ConcurrentDictionary<string, Lazy<IRmqRpcRequest>> _instances = new ConcurrentDictionary<string, Lazy<IRmqRpcRequest>>();
        private static SemaphoreSlim _syncSem = new SemaphoreSlim(1, 1);
        private string? _replyQueue;
        private AsyncEventingBasicConsumer? _consumer;
        private readonly string _exchangeName;
        private readonly string _routingKey;
        private readonly string _exchangeType;
        /// <summary>
        /// Maps each in-flight CorrelationId to the source its caller awaits; the entry is removed
        /// by the response handler, on send failure or on timeout, whichever happens first.
        /// </summary>
        private ConcurrentDictionary<string, TaskCompletionSource<string?>> _pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<string?>>();
        public RmqRpcRequest(string routingKey, string exchangeType = "topic", ServiceSettings? serviceSettings = null)
            : base(serviceSettings)
        {
            _exchangeName = GetExchangeName(exchangeType);
            _routingKey = routingKey;
            _exchangeType = exchangeType;
        }

        public override async Task ConnectAsync()
        {
            //Wait for connection to complete
            await base.ConnectAsync();
            if (!IsValid)
                return;

            try
            {
                await _channelSem.WaitAsync();

                //Create exclusive reply queue for responses
                var replyQueueResult = await _channel.QueueDeclareAsync(
                    queue: "",
                    durable: false,
                    exclusive: true,
                    autoDelete: true,
                    arguments: null);

                // With an empty name the broker picks the queue name; because the queue is
                // exclusive and auto-delete, it lasts only as long as this connection and
                // consumer.
                _replyQueue = replyQueueResult.QueueName;

                _consumer = new AsyncEventingBasicConsumer(_channel);
                _consumer.ReceivedAsync += OnResponseReceivedAsync;
                _consumer.ShutdownAsync += Consumer_Shutdown;

                // Replies are auto-acked because none needs redelivery; a reply that cannot be
                // matched is simply dropped in OnResponseReceivedAsync.
                await _channel.BasicConsumeAsync(
                    queue: _replyQueue,
                    autoAck: true,
                    consumer: _consumer);

                OutputLog($"[mq] RPC Client connected: replyQueue={_replyQueue}");
            }
            catch (Exception ex)
            {
                _logger?.LogError("[mq] Failed to setup RPC client: " + ex.Message);
                _valid = false;
            }
            finally
            {
                _channelSem.Release();
            }
        }

        /// <summary>
        /// Marking the instance invalid makes GetInstanceAsync drop it from the cache and build a
        /// new one on the next call.
        /// </summary>
        protected virtual Task Consumer_Shutdown(object? sender, ShutdownEventArgs e)
        {
            _logger?.LogError($"[mq] {this} shutdown for {_queueName} queue");
            _valid = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Get or create singleton RPC request instance for specific routing key and exchange type.
        /// </summary>
        public static async Task<IRmqRpcRequest> GetInstanceAsync(string routineKey, string exchangeType, ServiceSettings? serviceSettings = null)
        {
            string key = $"{exchangeType}:{routineKey}";

            try
            {
                // This wait blocks the thread inside an async method, and the semaphore stays held
                // across the await of ConnectAsync below.
                _syncSem.Wait();
                //Clear any invalid instances
                if(_instances.ContainsKey(key) && !_instances[key].Value.IsValid)
                {
                    // A cached instance that is no longer valid, for example after its consumer
                    // shut down, is removed so a fresh one is created below.
                    _instances.TryRemove(key, out var instance);
                }

                if (!_instances.ContainsKey(key))
                {
                    try
                    {
                        var lazy = new Lazy<IRmqRpcRequest>(() => new RmqRpcRequest(routineKey, exchangeType, serviceSettings));
                        // Reading Value runs the factory at once, so the Lazy only wraps an
                        // already built instance; it is cached only if ConnectAsync left it valid.
                        if (lazy.Value != null)
                        {
                            await lazy.Value.ConnectAsync();
                            if(lazy.Value.IsValid)
                                _instances.TryAdd(key, lazy);
                        }
                    }
                    catch
                    {
                        _instances.TryRemove(key, out var instance2);
                    }
                }
            }
            finally
            {
                _syncSem.Release();
            }

            // Null is returned when no valid instance could be connected, including when
            // construction or connecting threw.
            if(_instances.ContainsKey(key))
                return _instances[key].Value;
            else
                return null;
        }

        /// <summary>
        /// Send RPC request and wait for response.
        /// Uses Reply-To property to receive response in temporary queue.
        /// CorrelationId ensures request-response pairing for concurrent calls.
        /// </summary>
        /// <param name="message">Request message</param>
        /// <param name="timeoutMs">Timeout in milliseconds</param>
        /// <returns>Response string, or null if timeout</returns>
        public async Task<string?> SendRequestMessageAsync(string message, int timeoutMs)
        {
            // Generate unique CorrelationId
            var correlationId = Guid.NewGuid().ToString();

            // Create TaskCompletionSource for waiting response
            var tcs = new TaskCompletionSource<string?>();

            // The waiter is registered before publishing so that a reply arriving at once still
            // finds it; if the add fails, null is returned without sending.
            if (!_pendingRequests.TryAdd(correlationId, tcs))
            {
                _logger?.LogError($"[mq] Failed to register RPC request with correlationId={correlationId}");
                return null;
            }

            try
            {
                // The publish holds _channelSem because concurrent requests on this instance share
                // one channel.
                await _channelSem.WaitAsync();

                // Set up reply properties
                var replyProperties = new BasicProperties
                {
                    CorrelationId = correlationId,
                    Persistent = true,
                    ReplyTo = _replyQueue
                };

                // Send request to exchange
                var messageBytes = Encoding.UTF8.GetBytes(message);
                // ReplyTo carries the reply queue name set in ConnectAsync, which the receiver
                // uses as the routing key for its answer.
                await _channel.BasicPublishAsync(
                    exchange: _exchangeName,
                    routingKey: _routingKey,
                    mandatory: false,
                    basicProperties: replyProperties,
                    body: messageBytes);

                OutputLog($"[mq] RPC request sent: {message}, correlationId={correlationId}");
            }
            catch (Exception ex)
            {
                _logger?.LogError("[mq] Failed to send RPC request: " + ex.Message);
                // Remove pending request on send failure
                _pendingRequests.TryRemove(correlationId, out _);
                return null;
            }
            finally
            {
                _channelSem.Release();
            }

            // Wait for response with timeout
            using var cts = new CancellationTokenSource(timeoutMs);
            // When the timer fires, the source is cancelled and the await below throws
            // TaskCanceledException; if a reply already set the result, TrySetCanceled does
            // nothing. With timeoutMs 5000, a reply arriving after 5 s finds no entry and is
            // logged as unknown.
            cts.Token.Register(() => tcs.TrySetCanceled());

            try
            {
                return await tcs.Task;
            }
            catch (TaskCanceledException)
            {
                _logger?.LogWarning($"[mq] RPC request timeout after {timeoutMs}ms, correlationId={correlationId}");
                _pendingRequests.TryRemove(correlationId, out _);
                return null;
            }
        }

        /// <summary>
        /// Handle response from Reply-To queue.
        /// Matches CorrelationId to resolve corresponding pending request.
        /// </summary>
        private Task OnResponseReceivedAsync(object? sender, BasicDeliverEventArgs args)
        {
            var correlationId = args.BasicProperties?.CorrelationId;
            // A reply without a CorrelationId cannot be matched to a waiter and is ignored; with
            // autoAck it has already left the queue.
            if (string.IsNullOrEmpty(correlationId))
            {
                _logger?.LogWarning("[mq] Received RPC response without correlationId");
                return Task.CompletedTask;
            }

            // TryRemove ensures each CorrelationId is completed at most once, so a duplicate reply
            // lands in the unknown branch.
            if (_pendingRequests.TryRemove(correlationId, out var tcs))
            {
                var body = args.Body.ToArray();
                var response = Encoding.UTF8.GetString(body);

                OutputLog($"[mq] RPC response received: {response}, correlationId={correlationId}");

                tcs.TrySetResult(response);
            }
            else
            {
                _logger?.LogWarning($"[mq] Received RPC response for unknown correlationId={correlationId}");
            }

            return Task.CompletedTask;
        }
    }
}
