/*
 * Decodes a UTF-8 JSON request into an IpcMsg of CommsMsg, forwards its body to the panel comms
 * layer, and returns that call's task directly.
 */
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services
{
    internal class SendPanelDataRequest : IProcessPanelRequest
    {
        private IPanelComms _panelComms;

        public SendPanelDataRequest(IPanelComms panelComms)
        {
            _panelComms = panelComms;
        }
        public Task<string> ProcessDataRequestAsync(byte[] request)
        {
            var json = System.Text.Encoding.UTF8.GetString(request);
            var requestMsg = JsonSerializer.Deserialize<IpcMsg<CommsMsg>>(json);
            return _panelComms.SendPanelDataAsync(requestMsg.Body);
        }
    }
}
