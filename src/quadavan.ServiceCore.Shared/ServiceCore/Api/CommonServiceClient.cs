using System.Text.Json;
using quadavan.ServiceCore.Configs;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api;
/// <summary>
/// Common functions for all service clients
/// </summary>
public class CommonServiceClient
{

    #region common rmq function

    /// <summary>
    /// Send a RMQ request message and wait for response
    /// </summary>
    /// <param name="queue"> queue name </param>
    /// <param name="msg">JSON serielized message</param>
    /// <param name="connectionName"> connection name </param>
    /// <returns></returns>
    protected static async Task<string?> SendRequestMessageAsync(string queue, string msg,
        string connectionName= "quadavan.default")
    {
        // The instance depends on both the queue and the connection name. Callers that omit the
        // name share "quadavan.default".
        var r = await RmqIpcRequest.GetInstanceAsync(queue, connectionName);
        if (r != null)
        {
            return await r.SendRequestMessageAsync(msg);
        }
        // Returns null when no request instance exists, so callers must tell null apart from an
        // empty reply.
        return null;
    }

    /// <summary>
    /// Send a RMQ RPC request and wait for response
    /// </summary>
    /// <param name="routingKey"> Binding Key </param>
    /// <param name="msg">JSON serielized message</param>
    /// <returns></returns>
    protected static async Task<string> SendRpcMessageAsync(string routingKey, string msg)
    {
        // Uses a topic exchange, so the routing key must match a binding for any receiver to get
        // the request.
        var r = await RmqRpcRequest.GetInstanceAsync(routingKey, "topic");
        if (r != null)
        {
            // Passes 30000 along with the message, which the request-only path above does not do.
            return await r.SendRequestMessageAsync(msg, 30000);
        }
        // Returns an empty string, not null, when no RPC instance exists. Callers cannot tell this
        // from an empty reply.
        return string.Empty;
    }

    /// <summary>
    /// Publish message without response
    /// when receiver is offline, this message is placed Persistent queue in RMQ
    /// use with cautious only for config try again message or few variants of message (business rule messages)
    /// loogging and debugging only
    /// </summary>
    /// <param name="routingKey">Binding Key </param>
    /// <param name="msg">JSON serielized message</param>
    /// <param name="priority">Message Priority: 0 (lowest) to 255 (highest)</param>
    /// <returns></returns>
    protected static async Task<bool> PublishPersistMessageAsync(string routingKey, string msg, 
        byte? priority = null)
    {
        var r = await RmqIpcPublisher.GetInstanceAsync(routingKey, "topic");
        // Priority may be null and is passed through unchanged. Returns false when no publisher
        // exists.
        return r != null && await r.PublishMessageAsync(msg, priority);
    }
    #endregion

}
