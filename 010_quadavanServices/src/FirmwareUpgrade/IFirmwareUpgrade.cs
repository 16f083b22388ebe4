using quadavan.ServiceCommon;

namespace quadavan.Services.FirmwareUpgrade
{
    public interface IFirmwareUpgrade
    {
        /// <summary>
        /// Returns the upgrade handler for the given device type.
        /// </summary>
        IFirmwareUpgradeCommand GetFirmwareUpgradeHandler(DeviceType deviceType);
    }
}
