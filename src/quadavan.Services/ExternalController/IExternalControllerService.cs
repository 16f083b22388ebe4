/*
 * Starts the external API on a WebSocket that is supplied together with a TaskCompletionSource.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;
using Abp.Dependency;

namespace quadavan.ExternalController
{
    public interface IExternalControllerService
    {
        Task StartExternalApi(WebSocket webSocket, TaskCompletionSource<object> taskCompletionSource);
    }
}
