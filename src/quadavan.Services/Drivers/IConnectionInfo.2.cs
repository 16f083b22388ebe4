/*
 * Describes the settings held for each controller connection: encryption key, security password,
 * timezone and time-sync options, panel model, path number, user capacity and version, where the
 * nullable members may be left unset.
 */
using quadavan.ServiceCommon;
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
        int UserCapacity { get; set; }
        int? VersionNumber { get; set; }
    }
}
