/*
 * Service configuration as plain settable properties: TCP host and port, enrolment and upload
 * limits, comms encryption and key options, batch sizes, keep-alive timing and logging switches.
 * Unset values take C# defaults, so flags are false and counts are zero.
 */
namespace quadavan.ServiceCore.Shared;

public class ServiceSettings
{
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
    public bool LogKeepAliveMessages { get; set; }
    public bool LogServerRegistration { get; set; }
    public bool LogMessageQueueDetails { get; set; }
    public bool LogMessageQueueOperations { get; set; }
    public bool LogRawEventStorage { get; set; }
    public bool DetailedPacketLogging { get; set; }
}
