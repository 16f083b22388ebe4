/*
 * Names the message queues and the default connection that services use for IPC, as string
 * constants both the sending and receiving code must agree on.
 */
namespace quadavan.ServiceCore.Ipc;
/// <summary>
/// Being const, each string is copied into every assembly that uses it at build time, so a changed
/// value reaches those assemblies only after they are rebuilt.
/// </summary>
public class RmqIpcConstants
{
    public const string PanelCommsQueue = "quadavan.PanelComms";

    public const string EventCommsQueue = "quadavan.EventComms";
    public const string CosEventQueue = "quadavan.CosEvent";
    public const string DefaultConnectionName = "quadavan.default";
    public const string EventServiceQueue = "quadavan.EventService";

    public const string ReportServiceQueue = "quadavan.ReportService";
    public const string ServiceDistributionQueue = "quadavan.ServiceDistribution";
    public const string NotificationServiceQueue = "quadavan.NotificationService";
    public const string AutoActionServiceQueue = "quadavan.AutoActionService";
    public const string S3FirmwareServiceQueue = "quadavan.S3FirmwareServiceQueue";
    public const string DataServiceQueue = "quadavan.DataServiceQueue";

    public const string AlarmServiceQueue = "quadavan.AlarmServiceQueue";

    public const string VideoServiceQueue = "lordavo.VideoServiceQueue";
}
