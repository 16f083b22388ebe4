/*
 * Publishes a logged-event notification to the auto-action queue without waiting for a reply. The
 * task is true only when a publisher was obtained and its publish call reported success.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class AutoActionServiceClient : CommonServiceClient
    {
        public static Task<bool> NotifiyEventLogged(EventCosInfo eventInfo)
        {
            IpcMsg<EventCosInfo> ipcMsg = new IpcMsg<EventCosInfo>(IpcMsgType.LogEvent)
            { Body = eventInfo };

            var message = JsonSerializer.Serialize(ipcMsg);

            return PublishMessageAsync("quadavan.AutoActionService", message);
        }
    }
}
