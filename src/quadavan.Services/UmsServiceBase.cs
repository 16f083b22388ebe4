/*
 * A base for queue workers. InitialiseMQAsync creates a plain RmqIpcReceive, or an
 * RmqBoundIpcReceive when a binding key is given, connects it and, if it is valid, registers a
 * handler that forwards each delivery to the abstract OnMessageReceived. A self-rearming
 * ten-second timer repeats that setup whenever no receiver exists or it reports invalid. RunAsync
 * and SetupRabbitReceiver trigger the setup directly. A null or empty queue name skips setup.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Logging;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

public abstract class UmsServiceBase
{
    private const int ReconnectTimeInterval = 10*1000;
    private string _queueName;
    private readonly bool _supportMultiple;
    private readonly string _bindingKey;
    private readonly string _exchangeType;
    protected IRmqIpcReceive _rmq;
    private readonly Timer _reconnectTimer;
    
    public UmsServiceBase(string queueName, bool supportMultiple = false, string bindingKey = null, string exchangeType = ExchangeType.Topic)
    {
        _queueName = queueName;
        _supportMultiple = supportMultiple;
        _bindingKey = bindingKey;
        _exchangeType = exchangeType;
        _reconnectTimer = new Timer(OnTimerActivated, null, ReconnectTimeInterval, 0);
    }

    protected abstract Task OnMessageReceived(object sender, BasicDeliverEventArgs ea);

    private async Task InitialiseMQAsync()
    {
        if (!string.IsNullOrEmpty(_queueName))
        {
            // A null binding key selects the unbound receiver; bindingKey and exchangeType are
            // used only by the bound one.
            _rmq = _bindingKey == null ? new RmqIpcReceive(_queueName, _supportMultiple)
                : new RmqBoundIpcReceive(_queueName, _supportMultiple, _bindingKey, _exchangeType);
            await _rmq.ConnectAsync();
            if (_rmq.IsValid)
            {
                // Each delivery is acknowledged once its handler has run.
                var rmq = _rmq;
                // Because the ack sits in finally, a delivery is acknowledged even when
                // OnMessageReceived throws, so the broker does not requeue it.
                await rmq.RegisterMessageReceiver(async (sender, ea) => { try { await OnMessageReceived(sender, ea); } finally { rmq.AckMessage(ea.DeliveryTag); } });
            }
        }
    }
    
    protected virtual async Task SetupRabbitReceiver(string queueName)
    {
        _queueName = queueName;
        await InitialiseMQAsync();
    }

    private void OnTimerActivated(object? state)
    {
        if (_rmq is null || !_rmq.IsValid)
        {
            _ = Task.Run(async () =>
            {
                await InitialiseMQAsync();
            });   
        }
        _reconnectTimer.Change(ReconnectTimeInterval, 0 );   
    }


    /// <summary>
    /// Start worker asynchronously
    /// </summary>
    public virtual async Task RunAsync()
    {
        await InitialiseMQAsync();
    }
}
