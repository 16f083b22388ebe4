/*
 * Publishes UTF-8 string messages to one RabbitMQ exchange under a fixed routing key, using the
 * connection, channel, logger and validity flag of the RmqIpc base. GetInstanceAsync is the
 * caching entry point: it builds a publisher, runs ConnectAsync to declare the exchange, and keeps
 * it only if it ends up valid. A cached publisher that has become invalid is replaced on the next
 * lookup. Declaring and publishing both take the shared _channelSem, so only one operation uses
 * the channel at a time.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc;

public class RmqIpcPublisher : RmqIpc, IRmqIpcPublisher
{
    private readonly string _exchangeName;
    private readonly string _routingKey;
    private readonly string _exchangeType;
    private readonly bool _persistent;

    /// <summary>
    /// Keyed by "exchangeType:routingKey", e.g. "topic" and "orders" give "topic:orders"; only
    /// publishers that connected validly are added.
    /// </summary>
    private static ConcurrentDictionary<string, Lazy<IRmqIpcPublisher>> _instances = new();
    /// <summary>
    /// Lets one GetInstanceAsync caller at a time create, check or replace cache entries.
    /// </summary>
    private static SemaphoreSlim _syncSem = new(1, 1);

    public RmqIpcPublisher(string routingKey, string exchangeType = "topic", ServiceSettings? serviceSettings = null) : base(serviceSettings)
    {
        // The exchange name is derived from the exchange type, not from the routing key.
        _exchangeName = _exchangeName = GetExchangeName(exchangeType);
        _routingKey = routingKey;
        _exchangeType = exchangeType;
    }

    public override async Task ConnectAsync()
    {
        // The base connect sets IsValid; if it failed there is no channel to declare on.
        await base.ConnectAsync();
        if (!IsValid)
            return;
        try
        {
            await _channelSem.WaitAsync();
            // Declare the exchange
            await _channel.ExchangeDeclareAsync(_exchangeName, _exchangeType, durable: true);
            OutputLog($"[mq] Publisher connected: exchange={_exchangeName}, persistent={_persistent}");
        }
        catch (Exception ex)
        {
            _logger?.LogError("[mq] Failed to setup publisher: " + ex.Message);
            // Marking the instance invalid stops GetInstanceAsync from caching it.
            _valid = false;
        }
        finally
        {
            _channelSem.Release();
        }
    }

    /// <summary>
    /// Returns the cached or newly connected publisher, or null when connecting failed.
    /// </summary>
    public static async Task<IRmqIpcPublisher?> GetInstanceAsync(string routineKey, string exchangeType, ServiceSettings? serviceSettings = null)
    {
        var key = exchangeType + ":" + routineKey;
        _syncSem.Wait();
        try
        {
            Lazy<IRmqIpcPublisher>? ip;
            // A stale invalid publisher is dropped so that a fresh one is built below.
            if (_instances.ContainsKey(key) && !_instances[key].Value.IsValid)
                _instances.TryRemove(key, out ip);
            if (!_instances.ContainsKey(key))
            {
                try
                {
                    var lIp = new Lazy<IRmqIpcPublisher>(() => new RmqIpcPublisher(routineKey, exchangeType, serviceSettings));
                    // Reading Value runs the factory, so the publisher is constructed here.
                    if (lIp.Value != null)
                    {
                        await lIp.Value.ConnectAsync();
                        // An invalid publisher is not cached, so the lookup below returns null.
                        if (lIp.Value.IsValid)
                            _instances.TryAdd(key, lIp);
                    }
                }
                catch
                {
                    // An exception while constructing or connecting leaves no cache entry for the
                    // key.
                    _instances.TryRemove(key, out ip);
                }
            }
        }
        finally
        {
            _syncSem.Release();
        }
        return _instances.ContainsKey(key) ? _instances[key].Value : null;
    }

    /// <summary>
    /// Returns true only if the publish call completes; failures are logged and not thrown.
    /// </summary>
    public async Task<bool> PublishMessageAsync(string message, byte? priority = null)
    {
        bool result = false;
        try
        {
            await _channelSem.WaitAsync();
            var body = Encoding.UTF8.GetBytes(message);
            
            var properties = new BasicProperties();
            if (_persistent)
            {
                properties.Persistent = true;
            }
            // Priority is set only when the caller supplies one; otherwise the property is left
            // unset.
            if (priority.HasValue)
            {
                properties.Priority = priority.Value;
            }
            
            // With mandatory false, the broker does not return a message that no queue matches.
            await _channel.BasicPublishAsync(
                exchange: _exchangeName,
                routingKey: _routingKey,
                mandatory: false,
                basicProperties: properties,
                body: body);
            var prioInfo = priority.HasValue ? $", priority={priority.Value}" : "";
            // The full message body is written to the log.
            OutputLog($"[mq] Published to {_exchangeName}/{_routingKey}{prioInfo}: {message}");
            result = true;
        }
        catch (Exception ex)
        {
            _logger?.LogError("[mq] Failed to publish message: " + ex.Message);
        }
        finally
        {
            _channelSem.Release();
        }
        return result;
    }
}
