/*
 * Service settings: TCP bind host and port, first-enrolment auto sync, an upload task cap,
 * unencrypted-comms and key-randomising switches, event batch counts, keep-alive seconds and a
 * comm service alive-check multiplier.
 */
namespace quadavan.ServiceCommon {
    public class ServiceSettings {
        public string TcpBindingHost { get; set; }
        public int TcpServerPort { get; set; }
        public bool AutoSyncOnFirstEnrolment { get; set; }
        public int MaxUploadTasksAllowed { get; set; }
        public bool AllowUnecryptedComms { get; set; }
        public bool DisableRandomiseKey { get; set; }
        public int BatchEventProcessingCount { get; set; }
        public int BatchProcessedCount { get; set; }
        public int KeepAliveIntervalInSec { get; set; }
        public int CommServAliveCheckMultiplier { get; set; }
    }
}
