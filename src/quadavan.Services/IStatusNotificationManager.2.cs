/*
 * Declares notification duties. A user, with an optional tenant and interval, registers devices
 * for status-change notice. Changes are then raised by device uid, while push and report-complete
 * messages are sent separately.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using System.Threading.Tasks;
using Abp.Dependency;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public interface IStatusNotificationManager
    {
        void RegisterStatusChangedForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval);
        Task NotifyStatusChangedAsync(string deviceUid);
        Task SendPushNotificationAsync(NotificationMsg notificationMsg);
        Task SendReportCompleteNotificationAsync(ReportNotificationMsg reportNotificationMsg);
    }
}
