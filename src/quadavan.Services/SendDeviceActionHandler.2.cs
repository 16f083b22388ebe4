/*
 * Handles device action requests by decoding the UTF-8 JSON body as an IpcMsg of
 * DeviceCommandAction and starting a SendActionWorker, through CommsHandlerBase, for the
 * controller named by the action's uid.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using quadavan.Extensions.Caching;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal class SendDeviceActionHandler(IPanelComms panelComms) : CommsHandlerBase(panelComms), IProcessPanelRequest
    {
        protected override IWorkerTask CreateWorkerTask(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string>? tcs)
        {
            return new SendActionWorker(panelUid, commsConnection, tcs!);
        }

        public async Task<string> ProcessDataRequestAsync(byte[] request)
        {
            var json = Encoding.UTF8.GetString(request);
            var jsonMsg = JsonSerializer.Deserialize<IpcMsg<DeviceCommandAction>>(json);
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            var controllerId = UidHelper.GetControllerId(jsonMsg!.Body.DeviceUid);
            // A controller id of zero or below is rejected with ArgumentException and no worker is
            // started; otherwise the result is whatever StartWorkerProcessAsync yields for the new
            // completion source.
            if (controllerId > 0)
            {
                return await StartWorkerProcessAsync(controllerId, tcs);
            }
            throw new ArgumentException("Invalid action request");
        }




    }
}
