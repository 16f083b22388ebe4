namespace quadavan.ServiceCore.Shared;
/// <summary>
/// Only EventWorkerCount has an initializer. Every other setting falls back to false, 0 or null
/// when not supplied, so LogEventPipelineMetrics is off by default.
/// </summary>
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

    public bool LogVideoService { get; set; }
    public bool LogVideoServicePerformance { get; set; }
    public bool VideoSelfTest { get; set; }

    /// <summary>
    /// Log queue / cache / throughput each N seconds while controller ingress or event processing is active (0 / null = off).
    /// </summary>
    public int? LogEventPipelineMetrics { get; set; }

    /// <summary>EMA+peak window for pipeline metrics; larger smooths spikes.</summary>
    public int EventPipelineMetricsAvgWindow { get; set; }

    /// <summary>Parallel <c>ProcessEvent</c> workers for controller events (installation / appsettings). Default 4.</summary>
    public int EventWorkerCount { get; set; } = 4;
}
