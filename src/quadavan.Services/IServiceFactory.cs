/*
 * Declares the creator that picks a request handler for an IPC message type, given a cache and a
 * logger.
 */
using quadavan.ServiceCore.Messages;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace quadavan.Services
{
    public interface IServiceFactory
    {
        IServiceHandler CreateServiceHandler(IpcMsgType ipcMsgType, IDistributedCache distributedCache, ILogger logger);
    }
}
