/*
 * Declares how callers get the firmware upgrade command handler for a given device type.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.FirmwareUpgrade
{
    public interface IFirmwareUpgrade
    {
        IFirmwareUpgradeCommand GetFirmwareUpgradeHandler(DeviceType deviceType);
    }
}
