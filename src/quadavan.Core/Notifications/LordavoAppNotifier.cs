/*
 * Sends a notification to one user through ABP's notification publisher. SendNotificationAsync
 * publishes plain message text under a name the caller chooses. SendMessageAsync always publishes
 * under App.SimpleMessage a localizable message, with optional extra properties copied into the
 * notification data.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;
using Abp.Domain.Services;
using Abp.Localization;
using Abp.Notifications;

namespace quadavan.Notifications
{
    public class LordavoAppNotifier : DomainService, ILordavoAppNotifier
    {
        private readonly INotificationPublisher _notificationPublisher;

        public LordavoAppNotifier(INotificationPublisher notificationPublisher)
        {
            _notificationPublisher = notificationPublisher;
        }

        public Task SendNotificationAsync(UserIdentifier user, string notificationName, string message, NotificationSeverity severity = NotificationSeverity.Info)
        {
            // Returns the publish task without awaiting it, so any failure reaches the caller's
            // await; the one-element userIds array sends the notification to that user alone.
            return _notificationPublisher.PublishAsync(
                notificationName,
                new MessageNotificationData(message),
                severity: severity,
                userIds: new[] { user }
            );
        }

        public Task SendMessageAsync(UserIdentifier user, LocalizableString message, IDictionary<string, object> properties, NotificationSeverity severity = NotificationSeverity.Info)
        {
            var data = new LocalizableMessageNotificationData(message);
            // A null properties dictionary is allowed and skipped. Each entry is written by index,
            // so a key that already exists in the data is overwritten by the caller's value.
            if (properties != null)
            {
                foreach (var property in properties)
                {
                    data[property.Key] = property.Value;
                }
            }

            return _notificationPublisher.PublishAsync(
                AppNotificationNames.SimpleMessage,
                data,
                severity: severity,
                userIds: new[] { user }
            );
        }
    }
}
