using quadavan.ServiceCore.Shared;

namespace quadavan.DataService
{
    /// <summary>
    /// DeviceConfig.SubType of a controller's config rows that PanelDataHandler reads: the UltraSync
    /// options row is stored under the UltraSyncOptions device type (157).
    /// </summary>
    internal enum DeviceSubTypes
    {
        PanelUltraSyncOptions = (int)DeviceType.UltraSyncOptions
    }

    /// <summary>
    /// Bits of UltraSyncInterfaceSettingsData.Options (bit 0: UltraSync enabled).
    /// </summary>
    [System.Flags]
    internal enum DeviceSettings
    {
        PanelUltraSyncEnabled = 0x01
    }

    /// <summary>
    /// Comms-type filter values of a panel list request: All (0xFF) matches every panel.
    /// </summary>
    internal static class CommsType
    {
        public const ControllerCommsType All = ControllerCommsType.NotSpecified;
    }
}
