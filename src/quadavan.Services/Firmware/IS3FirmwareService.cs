using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.DeviceControls;
using quadavan.ServiceCore.Shared;

namespace quadavan.Firmware
{
    /// <summary>
    /// The firmware store of the comms host: lists the firmware files of a type and hands out
    /// their release notes, and answers the firmware queue (implemented by S3ClientService).
    /// </summary>
    public interface IS3FirmwareService
    {
        Task RunAsync();

        Task<List<FirmwareInfo>> GetAvailableFirmwares(FirmwareType firmwareType);

        Task<string> GetFirmwareReleaseNotes(string firmwarePath);
    }
}
