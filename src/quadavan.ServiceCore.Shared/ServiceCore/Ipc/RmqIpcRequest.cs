using RabbitMQ.Client;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Ipc;

/// <summary>
/// Request and reply straight to a named queue: RmqRpcRequest on the default exchange, one
/// instance per queue, with its 30 s timeout.
/// </summary>
public class RmqIpcRequest : IRmqIpcRequest
{
    private readonly IRmqRpcRequest _request;

    private RmqIpcRequest(IRmqRpcRequest request) => _request = request;

    public string QueueName => _request.QueueName;
    public bool IsValid => _request.IsValid;
    public Task ConnectAsync() => _request.ConnectAsync();

    public static async Task<IRmqIpcRequest?> GetInstanceAsync(string queueName, string connectionName, ServiceSettings? serviceSettings = null)
    {
        var request = await RmqRpcRequest.GetInstanceAsync(queueName, ExchangeType.Direct, serviceSettings);
        return request == null ? null : new RmqIpcRequest(request);
    }

    public Task<string> SendRequestMessageAsync(string message) => _request.SendRequestMessageAsync(message);
}
