/*
 * Shared names for the RabbitMQ exchanges and routing keys used by the services. Keys follow a
 * two-word area.action form. Every area except raw has a wildcard key beside its specific keys.
 */
namespace quadavan.ServiceCore.Ipc;

public static class RmqSettings
{
    /// <summary>
    /// A fanout exchange delivers to every bound queue and ignores routing keys, while a topic
    /// exchange matches keys against binding patterns.
    /// </summary>
    public static class ExchangeName
    {
        public const string Topic = "lordavo.topic";
        public const string Fanout = "lordavo.fanout";
    }

    public static class RoutingKey
    {
        /// <summary>
        /// In a topic binding '*' matches exactly one word. So event.* takes event.cos and
        /// event.status, but not event or event.cos.extra. A key given a third word would drop out
        /// of its area's wildcard.
        /// </summary>
        public const string EventAll = "event.*";
        public const string EventCos = "event.cos";    //RoutingKeyEventCos
        public const string EventStatus = "event.status";    //RoutingKeyEventStatus
        public const string StatusAll = "status.*";
        public const string StatusRequest = "status.request"; //RoutingKeyStatusRequest
        public const string RawEvent = "raw.event";
        public const string AlarmAll = "alarm.*";
        public const string AlarmRequest = "alarm.request"; //RoutingKeyAlarmRequest
        public const string ReportAll = "report.*";
        public const string ReportRequest = "report.request"; //RoutingKeyReportRequest
        public const string NotificationAll = "notification.*";
        public const string NotificationLoggedEvent = "notification.event";
        public const string NotificationRequest = "notification.request"; //RoutingKeyNotificationRequest
        public const string ServiceDistributionAll = "servicedistribution.*";
        public const string ServiceDistributionRequest = "servicedistribution.request"; //RoutingKeyServiceDistributionRequest
        public const string ServiceDistributionPanelService = "servicedistribution.panelservice"; //RoutingKeyServiceDistributionPanel
        public const string VideoAll = "video.*";
        public const string VideoRequest = "video.request";
        public const string PanelServiceAll = "panelservice.*"; //RoutingKeyPanelServiceRequest
        public const string PanelServiceRequest = "panelservice.request"; //RoutingKeyPanelServiceRequest
        public const string DataServiceAll = "dataservice.*"; //RoutingKeyDataService
        public const string DataServiceRequest = "dataservice.request"; //RoutingKeyDataServiceRequest
    }
}
