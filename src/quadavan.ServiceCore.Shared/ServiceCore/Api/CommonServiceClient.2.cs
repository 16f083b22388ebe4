/*
 * Supplies the queue helpers that service clients inherit. Each one fetches a request or publish
 * object for the named queue and connection, then forwards the message; the connection defaults to
 * "quadavan.default". When no object is obtained, sending yields null and publishing or posting
 * yields false, so that case raises no exception here.
 */
using System;
using System.Threading.Tasks;
using quadavan.ServiceCore.Ipc;

namespace quadavan.ServiceCore.Api
{
    public class CommonServiceClient
    {
        protected static async Task<string> SendRequestMessageAsync(string queue, string msg, string connectionName="quadavan.default")
        {
            IRmqIpcRequest? rmqIpcRequest = await RmqIpcRequest.GetInstanceAsync(queue, connectionName);
            if (rmqIpcRequest != null)
            {
                return await rmqIpcRequest.SendRequestMessageAsync(msg);
            }
            return null;
        }

        protected static async Task<bool> PublishMessageAsync(string queue, string msg, string connectionName="quadavan.default")
        {
            IRmqIpcPublish? rmqIpcPublish = await RmqIpcPublish.GetInstanceAsync(queue, connectionName);
            if (rmqIpcPublish != null)
            {
                return await rmqIpcPublish.PublishMessageAsync(msg);
            }
            return false;
        }

        /// <summary>
        /// This differs from PublishMessageAsync only in calling PostMessageAsync on the same
        /// publisher object.
        /// </summary>
        protected static async Task<bool> PostMessageAsync(string queue, string msg, string connectionName = "quadavan.default")
        {
            IRmqIpcPublish? rmqIpcPublish = await RmqIpcPublish.GetInstanceAsync(queue, connectionName);
            if (rmqIpcPublish != null)
            {
                return await rmqIpcPublish.PostMessageAsync(msg);
            }
            return false;
        }
    }
}
