/*
 * Two ways to reach one user: a named notification carrying plain text, or a localizable message
 * carrying extra properties; both default to Info severity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;
using Abp.Localization;
using Abp.Notifications;

namespace quadavan.Notifications
{
    /// <summary>
    /// Sends real-time notifications (status, alarms, reports, toasts...) to one user.
    /// </summary>
    public interface ILordavoAppNotifier
    {
        Task SendNotificationAsync(UserIdentifier user, string notificationName, string message, NotificationSeverity severity = NotificationSeverity.Info);

        Task SendMessageAsync(UserIdentifier user, LocalizableString message, IDictionary<string, object> properties, NotificationSeverity severity = NotificationSeverity.Info);
    }
}
