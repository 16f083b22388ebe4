/*
 * A receiver base for request and reply messaging over a topic exchange with no priority, whose
 * queue setup creates an RmqRpcReceiver and routes each request to the abstract
 * OnRpcMessageReceived, where a subclass returns a string or null. The plain OnMessageReceived
 * path just returns a completed true.
 */
using RabbitMQ.Client;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

public abstract class LordavoRpcServiceBase:LordavoServiceBase
{
    public LordavoRpcServiceBase(string queueName, string routingKey):base(queueName, routingKey, null, ExchangeType.Topic ){}
    
    protected abstract Task<string?> OnRpcMessageReceived(string routingKey, string message);

    protected override async Task InitialiseMQAsync()
    {
        if (!string.IsNullOrEmpty(_routingKey))
        {
            _rmqIpcReceiver = new RmqRpcReceiver(_routingKey, _queueName, null);
            // The cast reaches RpcRequestReceived on the concrete receiver, while the field keeps
            // its interface type so the base reconnect timer can check IsValid.
            var receiver = _rmqIpcReceiver as RmqRpcReceiver;
            receiver!.RpcRequestReceived += OnRpcMessageReceived;
            await _rmqIpcReceiver.ConnectAsync();
        }
    }


    protected override Task<bool> OnMessageReceived( string routingKey, string message)
    {
        return Task.FromResult(true);
    }
}
