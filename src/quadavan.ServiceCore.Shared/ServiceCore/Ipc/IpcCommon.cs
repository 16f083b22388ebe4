/*
 * Contracts for message-queue IPC over RabbitMQ. A shared base exposes the queue name, a validity
 * flag and async connect. Three roles extend it: publish or post a message, send a request and
 * await a string reply, or receive deliveries, ack them by delivery tag and reply to the sender.
 */
using RabbitMQ.Client.Events;

namespace quadavan.ServiceCore.Ipc;

public interface IRmqIpcCommon
{
    string QueueName { get; }
    bool IsValid { get; }
    Task ConnectAsync();
}

public interface IRmqIpcPublish : IRmqIpcCommon
{
    Task<bool> PublishMessageAsync(string message);
    Task<bool> PostMessageAsync(string message);
}

public interface IRmqIpcRequest : IRmqIpcCommon
{
    Task<string> SendRequestMessageAsync(string message);
}

public interface IRmqIpcReceive : IRmqIpcCommon
{
    Task RegisterMessageReceiver(AsyncEventHandler<BasicDeliverEventArgs> callback);
    void AckMessage(ulong tag);
    Task ReplyToClient(BasicDeliverEventArgs ea, string response);
}
