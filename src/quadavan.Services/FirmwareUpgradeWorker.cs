/*
 * Runs one firmware upgrade for one device as a queued worker task. The constructor packs the
 * device uid and the base64 firmware content into a message. When the task runs, it derives the
 * device type from the uid, asks the factory for a matching handler, and executes that handler
 * over the shared comms connection with the worker's cancellation token. Cancellation is logged,
 * and the completion event still fires. Other exceptions propagate without it.
 */
using Microsoft.Extensions.Logging;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.FirmwareUpgrade;

namespace quadavan.Services
{
    internal class FirmwareUpgradeWorker : TaskWorkerBase, ServiceCore.IWorkerTask
    {
        private FirmwareUpgardeMsg _firmwareUpgardeMsg;

        public FirmwareUpgradeWorker(string uid,ICommsConnection commsConnection,string firmwareContent, TaskCompletionSource<string> tcs) :
            base(uid, commsConnection,  tcs)
        {
            _firmwareUpgardeMsg = new FirmwareUpgardeMsg()
            {
                DeviceUid = uid,
                FirmwareContentBase64 = firmwareContent
            };

        }

        protected override async Task QueWorkerTask()
        {

            OnTaskStart(new ServiceCore.WorkerStartedEventArgs(_tcs));


            // If the worker was cancelled before it started, this throws before any handler is
            // looked up, and neither the cancellation log nor the completion event below is
            // reached.
            _tokenSource.Token.ThrowIfCancellationRequested();


            var deviceType = UidHelper.GetDeviceType(_uid);


            // A null result means the factory has no handler for this device type. In that case
            // nothing is sent to the device, but the task still reports completion below.
            IFirmwareUpgradeCommand? firmwareUpgradeHandler = FirmwareUpgradeFactory.Instance.GetFirmwareUpgradeHandler(deviceType);

            if (firmwareUpgradeHandler != null)
            {
                firmwareUpgradeHandler.SetParameter(_firmwareUpgardeMsg);
            }

            try
            {
                if (firmwareUpgradeHandler != null)
                    await firmwareUpgradeHandler.ExecuteCommandAsync(_commsConnection, _tokenSource.Token);
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogInformation("Firmware upgrade cancelled " + ex.Message);
            }

            // This is reached after a successful upgrade, after a logged cancellation, or when no
            // handler existed. Any other exception from ExecuteCommandAsync skips it.
            OnTaskCompleted(new ServiceCore.WorkerEventArgs(_uid));


        }

    }
}
