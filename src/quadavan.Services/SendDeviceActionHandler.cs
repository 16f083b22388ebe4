/*
 * Handles a device-action request that arrives as UTF-8 JSON. A controller id is taken from the
 * body's DeviceUid and must be positive. The base class's StartWorkerProcessAsync is then awaited
 * with that id and a new completion source, and its result is returned.
 */
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.Services.RecallStatus;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace quadavan.Services
{
    internal class SendDeviceActionHandler : CommsHandlerBase, IProcessPanelRequest
    {
        public SendDeviceActionHandler(IPanelComms panelComms): base(panelComms) { }

        protected override IWorkerTask CreateWorkerTask(string panelUid, ICommsConnection commsConnection, TaskCompletionSource<string> tcs)
        {
            return new SendActionWorker(panelUid, commsConnection, tcs);
        }

        public async Task<string> ProcessDataRequestAsync(byte[] request)
        {
            var json = System.Text.Encoding.UTF8.GetString(request);
            var requestMsg = JsonSerializer.Deserialize<IpcMsg<DeviceCommandAction>>(json);
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

            var controllerId = UidHelper.GetControllerId(requestMsg.Body.DeviceUid);
             // A zero or negative id raises ArgumentException and no worker is started.
             if (controllerId > 0)
            {
                return await StartWorkerProcessAsync(controllerId, tcs);
            }
            else
                throw new System.ArgumentException("Invalid action request");
        }
    }
}
