using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc;

/// <summary>
/// Publishes straight to a named queue (default exchange) on a named connection, one instance per
/// queue and connection. The channel waits for the broker's confirmation, so a message the broker
/// refuses (a full queue that rejects publishing) reports false.
/// </summary>
public class RmqIpcPublish : RmqIpc, IRmqIpcPublish
{
    private static readonly ConcurrentDictionary<string, IRmqIpcPublish> _instances = new();
    private static readonly SemaphoreSlim _syncSem = new(1, 1);

    public RmqIpcPublish(string queueName, string connectionName, ServiceSettings? serviceSettings = null)
        : base(serviceSettings, connectionName)
    {
        _queueName = queueName;
    }

    protected override CreateChannelOptions? ChannelOptions =>
        new(publisherConfirmationsEnabled: true, publisherConfirmationTrackingEnabled: true);

    public static async Task<IRmqIpcPublish?> GetInstanceAsync(string queueName, string connectionName, ServiceSettings? serviceSettings = null)
    {
        var key = connectionName + ":" + queueName;
        await _syncSem.WaitAsync();
        try
        {
            if (_instances.TryGetValue(key, out var existing) && existing.IsValid)
                return existing;

            var publisher = new RmqIpcPublish(queueName, connectionName, serviceSettings);
            await publisher.ConnectAsync();
            if (!publisher.IsValid)
            {
                _instances.TryRemove(key, out _);
                return null;
            }
            _instances[key] = publisher;
            return publisher;
        }
        finally
        {
            _syncSem.Release();
        }
    }

    public static IRmqIpcPublish? GetInstance(string queueName, string connectionName) =>
        GetInstanceAsync(queueName, connectionName).GetAwaiter().GetResult();

    /// <summary>
    /// A persistent message, kept by the broker while the receiver is offline.
    /// </summary>
    public Task<bool> PublishMessageAsync(string message) => SendAsync(message, persistent: true);

    /// <summary>
    /// A transient message.
    /// </summary>
    public Task<bool> PostMessageAsync(string message) => SendAsync(message, persistent: false);

    private async Task<bool> SendAsync(string message, bool persistent)
    {
        try
        {
            await _channelSem.WaitAsync();
            var properties = new BasicProperties { Persistent = persistent };
            await _channel.BasicPublishAsync(exchange: string.Empty, routingKey: _queueName, mandatory: false,
                basicProperties: properties, body: Encoding.UTF8.GetBytes(message));
            OutputLog($"[mq] Published to {_queueName}: {message}");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError($"[mq] Failed to publish to {_queueName}: " + ex.Message);
            return false;
        }
        finally
        {
            _channelSem.Release();
        }
    }
}
