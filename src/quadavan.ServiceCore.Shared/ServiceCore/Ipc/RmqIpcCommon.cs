/*
 * Interfaces for RabbitMQ messaging between services, grouped by pattern. Request/reply senders
 * return the reply string and publishers return a bool. Receivers either take a delivery callback
 * and then ack or reply explicitly, or raise events. Each one exposes a queue name, a validity
 * flag and ConnectAsync.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Threading.Tasks;

namespace quadavan.ServiceCore.Ipc;

public interface IRmqIpcCommon
{
    public string QueueName { get; }
    public bool IsValid { get; }
    public Task ConnectAsync();
}

//Request & Reply (RPC)
public interface IRmqIpcRequest : IRmqIpcCommon
{
    Task<string> SendRequestMessageAsync(string message);
}

public interface IRmqRpcRequest : IRmqIpcCommon    //rpc_queue
{
    /// <summary>
    /// The 30000 ms default comes from this declaration, so calls through an IRmqRpcRequest
    /// reference use it whatever default an implementation declares.
    /// </summary>
    Task<string> SendRequestMessageAsync(string message, int timeoutMs = 30000);
}

//Publish & Subscribe

public interface IRmqIpcPublish : IRmqIpcCommon
{
    Task<bool> PublishMessageAsync(string message);
    Task<bool> PostMessageAsync(string message); //Nack if message queue is limited
}

public interface IRmqIpcPublisher : IRmqIpcCommon
{
    Task<bool> PublishMessageAsync(string message, byte? priority = null);
}

//Receiving side (subscribe)
public interface IRmqIpcReceive : IRmqIpcCommon  //server_queue
{
    Task RegisterMessageReceiver(AsyncEventHandler<BasicDeliverEventArgs> callback);
    void AckMessage(ulong tag);
    Task ReplyToClient(BasicDeliverEventArgs ea, string response);
}

//manage_queue
public interface IRmqReceiver : IRmqIpcCommon
{
    /// <summary>
    /// With several subscribers, raising a Func event returns only the last handler's result.
    /// </summary>
    event Func<string, string, Task<bool>> MessageReceived;
}

//rpc_manager_queue
public interface IRmqRpcReceiver : IRmqIpcCommon
{
    event Func<string, string, Task<string>> RpcRequestReceived;
}
