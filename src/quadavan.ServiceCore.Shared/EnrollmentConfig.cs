/*
 * Connection and enrolment settings: comms type, authentication and encryption choices with their
 * credentials and key, plus optional port, timeout, heartbeat, timezone id and version values. The
 * nullable bools, such as DisableAutoTimeSync, have three states, with null distinct from false.
 * PanelData derives from this class, so every panel record also carries these fields.
 */
namespace quadavan.ServiceCore.Shared
{
    public class EnrollmentConfig
    {
        public ControllerCommsType CommsType { get; set; }
        public CommsAuthenticationType AuthenticationType { get; set; }
        public string? UserName { get; set; }
        public string? UserPassword { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public string? EncryptionKey { get; set; }
        public string? UltraSyncPasscode { get; set; }
        public string? SecurityPassword { get; set; }

        public int? NetworkPort { get; set; }

        public int? CommandTimeout { get; set; }

        public int? HeartbeatInterval { get; set; }
        public int? LocationTimezoneId { get; set; }
        public string? WebAuthServer { get; set; }
        public bool? DisableAutoTimeSync { get; set; }
        public bool? EncryptionKeyChanged { get; set; }
        public bool? TimezoneIdChanged { get; set; }
        public int UserCapacity { get; set; }
        public int? VersionNumber { get; set; }
        public int? RexInEnable { get; set; }
    }
}
