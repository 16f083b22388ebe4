/*
 * Forwards a raw panel data request to the panel comms layer: the UTF-8 JSON bytes are read as an
 * IpcMsg of CommsMsg, and its body is sent through SendPanelDataAsync, whose task is returned as
 * is.
 */
using System.Text;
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
            var json = Encoding.UTF8.GetString(request);
            var jsonMsg = JsonSerializer.Deserialize<IpcMsg<CommsMsg>>(json);

            return _panelComms.SendPanelDataAsync(jsonMsg!.Body);
        }

    }
}
