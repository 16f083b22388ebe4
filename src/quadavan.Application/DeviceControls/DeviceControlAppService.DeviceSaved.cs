using System.Threading.Tasks;
using Abp.UI;
using quadavan.DeviceControls.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls
{
    /// <summary>
    /// The calls WmsDevicesAppService makes once a saved device's unit of work has completed.
    /// </summary>
    public partial class DeviceControlAppService
    {
        /// <summary>
        /// A controller with UltraSync enabled is brought back in step by sending its configuration
        /// again, as SendDeviceConfig does for one uid.
        /// </summary>
        public async Task ResyncUltraSync(int deviceId)
        {
            var device = await _deviceRepository.FirstOrDefaultAsync(deviceId);
            if (device == null)
            {
                throw new UserFriendlyException((int)ErrorCode.InvalidInformation, L("RecordNotExists"));
            }

            await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg()
            {
                ConfigCommand = ConfigCommand.RequestNextMessage,
                DeviceUid = device.DeviceUid
            });
        }

        /// <summary>
        /// Sends the given controller command for the saved device through the common control path;
        /// NoCommand (a save that changed no controller setting) sends nothing.
        /// </summary>
        public async Task SendKioskData(int deviceId, ControlCommand controllerCommand)
        {
            if (controllerCommand == ControlCommand.NoCommand)
            {
                return;
            }

            var device = await _deviceRepository.FirstOrDefaultAsync(deviceId);
            if (device == null)
            {
                throw new UserFriendlyException((int)ErrorCode.InvalidInformation, L("RecordNotExists"));
            }

            await CommonDeviceControl(new DeviceCommandAction()
            {
                ControlCommand = controllerCommand,
                DeviceUid = device.DeviceUid
            });
        }
    }
}
