/*
 * A base for services that consume RabbitMQ messages through an IRmqReceiver. The constructor
 * stores the queue, routing key, exchange type and optional maximum priority, and starts a timer.
 * RunAsync or SetupRabbitReceiver then builds the receiver, wires MessageReceived to the abstract
 * OnMessageReceived and connects it. Every ten seconds the timer rebuilds the receiver when none
 * exists or it reports invalid, so a dropped connection is retried without caller action. While
 * the routing key is null or empty, no receiver is created.
 */
using RabbitMQ.Client;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Logging;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;


/// <summary>
/// Receiver service
/// </summary>
public abstract class LordavoServiceBase
{
    private const int ReconnectTimeInterval = 10*1000;
    protected string _exchangeName;
    protected string _exchangeType;
    private readonly byte? _maxPriority;
    protected string? _routingKey;
    protected string? _queueName;
    protected IRmqReceiver? _rmqIpcReceiver;
    private readonly Timer _reconnectTimer;


    public LordavoServiceBase(string queueName, string 
        routingKey, byte? maxPriority, string exchangeType = ExchangeType.Topic)
    {
        _routingKey = routingKey;
        _queueName = queueName;
        _exchangeName = RmqIpc.GetExchangeName(exchangeType);
        _exchangeType = exchangeType;
        _maxPriority = maxPriority;
        // A period of 0 makes this a one-shot timer; OnTimerActivated re-arms it after each check,
        // which gives the repeating ten-second cycle.
        _reconnectTimer = new Timer(OnTimerActivated, null, ReconnectTimeInterval, 0);
    }

    protected virtual async Task InitialiseMQAsync()
    {
        if (!string.IsNullOrEmpty(_routingKey))
        {
            _rmqIpcReceiver = new RmqReceiver(_routingKey, _queueName, _exchangeType, _maxPriority);
            _rmqIpcReceiver.MessageReceived += OnMessageReceived;
            await _rmqIpcReceiver.ConnectAsync();
        }
    }

    protected abstract Task<bool> OnMessageReceived(string routingKey, string message);

    protected virtual async Task SetupRabbitReceiver(string routingKey)
    {
        // Later timer-driven rebuilds also use this key.
        _routingKey = routingKey;
        await InitialiseMQAsync();
    }
    
    private void OnTimerActivated(object? state)
    {
        if (_rmqIpcReceiver is null || !_rmqIpcReceiver.IsValid)
        {
            // The setup starts without being awaited, so the timer thread is not blocked, and the
            // next tick checks validity again whatever the outcome.
            _ = Task.Run(async () =>
            {
                await InitialiseMQAsync();
            });   
        }
        _reconnectTimer.Change(ReconnectTimeInterval, 0 );   
    }


    /// <summary>
    /// Start receiver asynchronously
    /// </summary>
    public virtual async Task RunAsync()
    {
        await InitialiseMQAsync();
    }
}
