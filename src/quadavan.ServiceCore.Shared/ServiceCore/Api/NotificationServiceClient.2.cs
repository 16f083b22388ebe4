/*
 * Builds messages for the notification service. Each public method wraps its argument as the Body
 * of an IpcMsg tagged with one IpcMsgType, serializes that envelope to JSON with System.Text.Json,
 * and addresses it to the one queue name held in the class constant. Most methods hand the JSON to
 * PostMessageAsync and return its Task<bool> unchanged. Three methods (the two offline checks and
 * the retention change) instead await SendRequestMessageAsync and turn the text reply into a bool.
 * No state is kept between calls, so the methods can be called in any order.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api
{
    public class NotificationServiceClient : CommonServiceClient
    {
        /// <summary>
        /// Every method in this class targets this one queue, so changing it redirects all
        /// notification traffic at once.
        /// </summary>
        private const string NotificationServiceQueueName = "quadavan.NotificationService";

        #region Publish:
        public static Task<bool> PublishNotificationAsync(NotificationMsg notificationMsg)
        {
            IpcMsg<NotificationMsg> mqMsg = new(IpcMsgType.EventConsoleNotification) { Body = notificationMsg };
            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static Task<bool> NotifyStatusChangedAsync(StatusInfoMsg statusInfoMsg)
        {
            IpcMsg<StatusInfoMsg> mqMsg = new(IpcMsgType.NotifyStatusChanged)
            {
                Body = statusInfoMsg
            };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static Task<bool> RegisterForStatusChangedNotificationAsync(RegisterNotificationMsg registerNotificationMsg)
        {
            IpcMsg<RegisterNotificationMsg> mqMsg = new(IpcMsgType.RegisterForStatusUpdate)
            {
                Body = registerNotificationMsg
            };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static Task<bool> NotifyReportCompleteAsync(ReportNotificationMsg reportNotificationMsg)
        {
            IpcMsg<ReportNotificationMsg> mqMsg = new(IpcMsgType.NotifyReportComplete)
            {
                Body = reportNotificationMsg
            };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static Task<bool> NotifyAlarmChangedAsync(AlarmNotificationMsg alarmNotificationMsg)
        {
            // The envelope is tagged NotifyRetrieveAlarmStatusComplete, so a receiver has to
            // dispatch on that tag to handle this call.
            IpcMsg<AlarmNotificationMsg> mqMsg = new(IpcMsgType.NotifyRetrieveAlarmStatusComplete)
            {
                Body = alarmNotificationMsg
            };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static Task<bool> NotifyLicenseChangedAsync(int? tenantId)
        {
            // A null tenantId is still sent: Body serializes as JSON null inside the envelope.
            IpcMsg<int?> mqMsg = new(IpcMsgType.NotifyLicenseUpdated) { Body = tenantId };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static Task<bool> NotifyDiskFullAsync(DiskSpaceNotificationMsg type)
        {
            IpcMsg<DiskSpaceNotificationMsg> mqMsg = new(IpcMsgType.NotifyDiskFull) { Body = type };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static async Task<bool> IsLordaVoCommServiceOfflineAsync(int serviceId)
        {
            IpcMsg<int> mqMsg = new(IpcMsgType.VerifyLordaVoCommServiceOffline) { Body = serviceId };
            string json = JsonSerializer.Serialize(mqMsg);

            // Unlike the publish methods above, this waits for the service's text reply instead of
            // taking a bool from the transport.
            string result = await SendRequestMessageAsync(NotificationServiceQueueName, json);
            // A null or empty reply yields false without parsing. Otherwise bool.Parse accepts
            // only true/false text, ignoring case and surrounding whitespace, and throws
            // FormatException on anything else; for example "True" gives true and "1" throws.
            return !string.IsNullOrEmpty(result) && bool.Parse(result);
        }

        public static async Task<bool> NotifyRetentionChangeAsync(int retentionInDays)
        {
            // Unlike the other Notify methods, this one waits for a reply and reports success only
            // when that reply parses to true.
            IpcMsg<int> mqMsg = new(IpcMsgType.NotifyRetentionChange) { Body = retentionInDays };
            string json = JsonSerializer.Serialize(mqMsg);

            string result = await SendRequestMessageAsync(NotificationServiceQueueName, json);
            return !string.IsNullOrEmpty(result) && bool.Parse(result);
        }

        public static async Task<bool> IsLordaVoEventServiceOfflineAsync(int serviceId)
        {
            IpcMsg<int> mqMsg = new(IpcMsgType.VerifyLordaVoEventServiceOffline) { Body = serviceId };
            string json = JsonSerializer.Serialize(mqMsg);

            string result = await SendRequestMessageAsync(NotificationServiceQueueName, json);
            return !string.IsNullOrEmpty(result) && bool.Parse(result);
        }

        public static Task<bool> NotifyToastMessageAsync(ToastNotificationMsg toastNotificationMsg)
        {
            IpcMsg<ToastNotificationMsg> mqMsg = new(IpcMsgType.NotifyToastMessage) { Body = toastNotificationMsg };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }

        public static Task<bool> SendEmailOnEvent(EmailOnEventMsg emailOnEventMsg)
        {
            // Follows the same pattern as the other publish methods: wrap the argument, serialize
            // it and post it to the notification queue.
            IpcMsg<EmailOnEventMsg> mqMsg = new(IpcMsgType.SendEmailOnEvent) { Body = emailOnEventMsg };

            string json = JsonSerializer.Serialize(mqMsg);

            return PostMessageAsync(NotificationServiceQueueName, json);
        }
        #endregion
    }
}
