using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.DeviceControls.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls
{
    /// <summary>
    /// Device commands, as the device, controller, region, automation and third-party API services
    /// call them through DeviceControlAppService.
    /// </summary>
    public interface IDeviceControlAppService : IApplicationService
    {
        Task<string> CommonDeviceControl(DeviceCommandAction input);

        Task<SupportCommandsDto> GetSupportCommands(StatusControlRequestDto input);

        /// <summary>
        /// Resynchronises a controller that has UltraSync enabled (WmsDevicesAppService, after a device is saved).
        /// </summary>
        Task ResyncUltraSync(int deviceId);

        /// <summary>
        /// Sends the device's data to the panel with the given controller command (WmsDevicesAppService, after a device is saved).
        /// </summary>
        Task SendKioskData(int deviceId, ControlCommand controllerCommand);

        /// <summary>
        /// Recalls the statuses of a range of devices of one controller (the third-party API).
        /// </summary>
        Task RecallDeviceStatusRange(StatusRangeDto statusRangeDto);
    }
}
