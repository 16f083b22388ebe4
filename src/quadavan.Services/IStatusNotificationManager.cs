/*
 * Declares operations for registering users for device notifications and for sending status,
 * unknown card, swipe, push and report notifications.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public interface IStatusNotificationManager
    {
        /// <summary>
        /// Registration is synchronous, unlike the Task-returning notify methods; tenantId and
        /// notifyInterval are nullable, so callers may omit them.
        /// </summary>
        void RegisterStatusChangedForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval);

        void RegisterLearnCardForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval);

        void RegisterSwipeAndShowForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval);

        /// <summary>
        /// Takes only a device identifier, while the other notify methods take a message object.
        /// </summary>
        Task NotifyStatusChangedAsync(string deviceUid);

        Task NotifyUnknowCardAsync(UnknownCardInfoMsg unknowCardInfoMsg);

        Task NotifySwipeAndShowAsync(SwipeAndShowInfoMsg swipeAndShowInfoMsg);

        Task SendPushNotificationAsync(NotificationMsg notificationMsg);

        Task SendReportCompleteNotificationAsync(ReportNotificationMsg reportNotificationMsg);
    }
}
