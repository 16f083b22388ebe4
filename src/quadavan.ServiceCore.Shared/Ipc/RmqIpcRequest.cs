using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc;

/// <summary>
/// Request and reply straight to a named queue (default exchange) on a named connection. One
/// instance per queue and connection; replies come back on an exclusive queue and are matched by
/// CorrelationId.
/// </summary>
public class RmqIpcRequest : RmqIpc, IRmqIpcRequest
{
    private const int ReplyTimeoutMs = 30000;
    private static readonly ConcurrentDictionary<string, IRmqIpcRequest> _instances = new();
    private static readonly SemaphoreSlim _syncSem = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingRequests = new();
    private string _replyQueue;

    public RmqIpcRequest(string queueName, string connectionName, ServiceSettings? serviceSettings = null)
        : base(serviceSettings, connectionName)
    {
        _queueName = queueName;
    }

    public static async Task<IRmqIpcRequest?> GetInstanceAsync(string queueName, string connectionName, ServiceSettings? serviceSettings = null)
    {
        var key = connectionName + ":" + queueName;
        await _syncSem.WaitAsync();
        try
        {
            if (_instances.TryGetValue(key, out var existing) && existing.IsValid)
                return existing;

            var request = new RmqIpcRequest(queueName, connectionName, serviceSettings);
            await request.ConnectAsync();
            if (!request.IsValid)
            {
                _instances.TryRemove(key, out _);
                return null;
            }
            _instances[key] = request;
            return request;
        }
        finally
        {
            _syncSem.Release();
        }
    }

    public static IRmqIpcRequest? GetInstance(string queueName, string connectionName) =>
        GetInstanceAsync(queueName, connectionName).GetAwaiter().GetResult();

    public override async Task ConnectAsync()
    {
        await base.ConnectAsync();
        if (!IsValid)
            return;
        try
        {
            await _channelSem.WaitAsync();
            var reply = await _channel.QueueDeclareAsync(queue: "", durable: false, exclusive: true, autoDelete: true, arguments: null);
            _replyQueue = reply.QueueName;
            var consumer = new AsyncEventingBasicConsumer(_channel);
            consumer.ReceivedAsync += OnReplyReceivedAsync;
            await _channel.BasicConsumeAsync(queue: _replyQueue, autoAck: true, consumer: consumer);
            OutputLog($"[mq] Request connected: queue={_queueName}, replyQueue={_replyQueue}");
        }
        catch (Exception ex)
        {
            _logger?.LogError("[mq] Failed to setup request: " + ex.Message);
            _valid = false;
        }
        finally
        {
            _channelSem.Release();
        }
    }

    /// <summary>
    /// Returns the reply, or null when sending fails or no reply comes within 30 s.
    /// </summary>
    public async Task<string> SendRequestMessageAsync(string message)
    {
        var correlationId = Guid.NewGuid().ToString();
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingRequests[correlationId] = tcs;
        try
        {
            await _channelSem.WaitAsync();
            var properties = new BasicProperties { CorrelationId = correlationId, ReplyTo = _replyQueue };
            await _channel.BasicPublishAsync(exchange: string.Empty, routingKey: _queueName, mandatory: false,
                basicProperties: properties, body: Encoding.UTF8.GetBytes(message));
            OutputLog($"[mq] Request sent to {_queueName}: {message}");
        }
        catch (Exception ex)
        {
            _logger?.LogError("[mq] Failed to send request: " + ex.Message);
            _pendingRequests.TryRemove(correlationId, out _);
            return null;
        }
        finally
        {
            _channelSem.Release();
        }

        var finished = await Task.WhenAny(tcs.Task, Task.Delay(ReplyTimeoutMs));
        _pendingRequests.TryRemove(correlationId, out _);
        if (finished != tcs.Task)
        {
            _logger?.LogWarning($"[mq] No reply from {_queueName} within {ReplyTimeoutMs} ms");
            return null;
        }
        return tcs.Task.Result;
    }

    private Task OnReplyReceivedAsync(object? sender, BasicDeliverEventArgs args)
    {
        var correlationId = args.BasicProperties?.CorrelationId;
        if (correlationId != null && _pendingRequests.TryRemove(correlationId, out var tcs))
        {
            tcs.TrySetResult(Encoding.UTF8.GetString(args.Body.ToArray()));
        }
        return Task.CompletedTask;
    }
}
