using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Drivers
{
    /// <summary>
    /// The connection settings of one controller that PanelService hands to its connection
    /// (SetConnectionInfo) and that the connection reports back (GetConnectionInfo).
    /// </summary>
    public class ConnectionInfo : IConnectionInfo
    {
        public string EncryptionKey { get; set; }
        public string TimezoneId { get; set; }
        public bool? DisableAutoTimeSync { get; set; }
        public bool DisableRandomiseKey { get; set; }
        public string SecurityPassword { get; set; }
        public int PathNumber { get; set; }
        public bool ControllerTzChanged { get; set; }
        public bool UltraSyncEnabled { get; set; }
        public PanelModel Model { get; set; }
        public int LocationTimezoneId { get; set; }
        public int? VersionNumber { get; set; }
        public int UserCapacity { get; set; }

        /// <summary>
        /// The MELLALIO bits of an access group of type All: every bit set, so merging it with any
        /// other group (GetGroupCodeA) still gives -1.
        /// </summary>
        public long? AllMellalioValue { get; set; } = -1;
    }
}
