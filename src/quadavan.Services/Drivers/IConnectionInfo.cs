/*
 * Settings kept for each controller connection, set and read through ICommsConnection; the control
 * handlers read Model to choose between NAC and non-NAC packet layouts.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Drivers
{
    public interface IConnectionInfo
    {
        string EncryptionKey { get; set; }
        string TimezoneId { get; set; }
        bool? DisableAutoTimeSync { get; set; }
        bool DisableRandomiseKey { get; set; }
        string SecurityPassword { get; set; }
        int PathNumber { get; set; }
        bool ControllerTzChanged { get; set; }
        bool UltraSyncEnabled { get; set; }

        PanelModel Model { get; set; }
        int LocationTimezoneId { get; set; }
        int? VersionNumber { get; set; }

        int UserCapacity { get; set; }
        long? AllMellalioValue { get; set; }
    }
}
