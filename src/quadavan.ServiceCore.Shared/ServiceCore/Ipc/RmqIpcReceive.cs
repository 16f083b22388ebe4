using System.Text;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc;

/// <summary>
/// Consumes a named queue on the default connection. With supportMultiple several services may
/// consume the same queue; otherwise the queue is exclusive to this connection. Deliveries stay
/// unacked until AckMessage is called.
/// </summary>
public class RmqIpcReceive : RmqIpc, IRmqIpcReceive
{
    private readonly bool _supportMultiple;

    public RmqIpcReceive(string queueName, bool supportMultiple = false, ServiceSettings? serviceSettings = null)
        : base(serviceSettings)
    {
        _queueName = queueName;
        _supportMultiple = supportMultiple;
    }

    public override async Task ConnectAsync()
    {
        await base.ConnectAsync();
        if (!IsValid)
            return;
        try
        {
            await _channelSem.WaitAsync();
            await _channel.QueueDeclareAsync(_queueName, durable: false, exclusive: !_supportMultiple, autoDelete: false, arguments: null);
            await _channel.BasicQosAsync(prefetchSize: 0, prefetchCount: 1, global: false);
        }
        catch (Exception ex)
        {
            _logger?.LogError("[mq] Failed to setup queue receiver: " + ex.Message);
            _valid = false;
        }
        finally
        {
            _channelSem.Release();
        }
    }

    public async Task RegisterMessageReceiver(AsyncEventHandler<BasicDeliverEventArgs> callback)
    {
        var consumer = new AsyncEventingBasicConsumer(_channel);
        consumer.ReceivedAsync += callback;
        await _channel.BasicConsumeAsync(queue: _queueName, autoAck: false, consumer: consumer);
        OutputLog($"[mq] Receiver registered on {_queueName}");
    }

    public void AckMessage(ulong tag)
    {
        _channel.BasicAckAsync(tag, false).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Sends the response to the ReplyTo queue of the request with its CorrelationId; a request
    /// without ReplyTo gets no reply.
    /// </summary>
    public async Task ReplyToClient(BasicDeliverEventArgs ea, string response)
    {
        var replyTo = ea.BasicProperties?.ReplyTo;
        if (string.IsNullOrEmpty(replyTo))
            return;
        var properties = new BasicProperties { CorrelationId = ea.BasicProperties.CorrelationId };
        await _channel.BasicPublishAsync(exchange: string.Empty, routingKey: replyTo, mandatory: false,
            basicProperties: properties, body: Encoding.UTF8.GetBytes(response ?? string.Empty));
    }
}
