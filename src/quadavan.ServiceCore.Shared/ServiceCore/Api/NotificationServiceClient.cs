/*
 * Wraps each notification-related request in an IpcMsg envelope tagged with an IpcMsgType code and
 * sends it as JSON to the "notification.request" queue. Most methods publish through the inherited
 * PublishPersistMessageAsync and pass back its bool task. The two offline checks and the retention
 * change instead use SendRpcMessageAsync, wait for a string reply and turn it into a bool. All
 * messages share one queue, so the receiver can tell them apart only by the integer type code. The
 * class is static, keeps no state and needs no call order.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Api;

/// <summary>
/// Handles message serialization for the Notification Service
/// </summary>
public class NotificationServiceClient : CommonServiceClient
{
    /// <summary>
    /// Publish a notification to any service that is interested w.r.t publishing notification
    /// Normally this notification results in showing a balloon in front end to alert operator about some event.
    /// </summary>
    /// <param name="notificationMsg"></param>
    /// <returns></returns>
    public static Task<bool> PublishNotificationAsync(NotificationMsg notificationMsg)
    {
        // The enum is cast to int because the envelope carries a plain integer type code. The
        // object initializer sets Body before serialization, so the code and the payload go out in
        // one JSON object.
        IpcMsg<NotificationMsg> mqMsg = new IpcMsg<NotificationMsg>((int)IpcMsgType.PublishNotification)
        {
            Body = notificationMsg
        };

        // The task is returned without awaiting, so its bool is the publish call's own result.
        // Every method in the class uses this same queue name.
        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }


    /// <summary>
    /// Publish a status changed to any service that is interested w.r.t subscribing to status changes
    /// Typically Frontend / Dashboard would be registed for auto refresh whenever status changes.
    /// </summary>
    /// <param name="statusInfoMsg"></param>
    /// <returns></returns>
    public static Task<bool> NotifyStatusChangedAsync(StatusInfoMsg statusInfoMsg)
    {
        IpcMsg<StatusInfoMsg> mqMsg = new IpcMsg<StatusInfoMsg>((int)IpcMsgType.NotifyStatusChanged)
        {
            Body = statusInfoMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> NotifyUnknownCardAsync(UnknownCardInfoMsg unknowCardInfoMsg)
    {
        // This uses the same envelope pattern as the other methods; only the NotifyUnknownCard
        // code tells the receiver that Body is an UnknownCardInfoMsg.
        IpcMsg<UnknownCardInfoMsg> mqMsg = new IpcMsg<UnknownCardInfoMsg>((int)IpcMsgType.NotifyUnknownCard)
        {
            Body = unknowCardInfoMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> NotifySwipeAndShowAsync(SwipeAndShowInfoMsg swipeAndShowInfoMsg)
    {
        IpcMsg<SwipeAndShowInfoMsg> mqMsg = new IpcMsg<SwipeAndShowInfoMsg>((int)IpcMsgType.NotifySwipeAndShow)
        {
            Body = swipeAndShowInfoMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    /// <summary>
    /// Register for status changed notifications from other services, so that the subscriber can get the notifications
    /// </summary>
    /// <param name="registerNotificationMsg"></param>
    /// <returns></returns>
    public static Task<bool> RegisterForStatusChangedNotificationAsync(RegisterNotificationMsg registerNotificationMsg)
    {
        // All three register methods send the same RegisterNotificationMsg body and differ only in
        // this type code. They go out as ordinary published messages and return no reply.
        IpcMsg<RegisterNotificationMsg> mqMsg = new IpcMsg<RegisterNotificationMsg>((int)IpcMsgType.RegisterStatusChangedNotifcation)
        {
            Body = registerNotificationMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> RegisterLearnCardNotificationAsync(RegisterNotificationMsg registerNotificationMsg)
    {
        IpcMsg<RegisterNotificationMsg> mqMsg = new IpcMsg<RegisterNotificationMsg>((int)IpcMsgType.RegisterLearnCardNotifcation)
        {
            Body = registerNotificationMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> RegisterSwipeAndShowNotificationAsync(RegisterNotificationMsg registerNotificationMsg)
    {
        IpcMsg<RegisterNotificationMsg> mqMsg = new IpcMsg<RegisterNotificationMsg>((int)IpcMsgType.RegisterSwipeAndShowNotifcation)
        {
            Body = registerNotificationMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> NotifyReportCompleteAsync(ReportNotificationMsg reportNotificationMsg)
    {
        // The ReportsGenerated code marks this message as a report-completion notice rather than a
        // status change.
        IpcMsg<ReportNotificationMsg> mqMsg = new IpcMsg<ReportNotificationMsg>((int)IpcMsgType.ReportsGenerated)
        {
            Body = reportNotificationMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> NotifyAlarmChangedAsync(AlarmNotificationMsg alarmNotificationMsg)
    {
        IpcMsg<AlarmNotificationMsg> mqMsg = new IpcMsg<AlarmNotificationMsg>((int)IpcMsgType.NotifyAlarmChanged)
        {
            Body = alarmNotificationMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> NotifyLicenseChangedAsync(int? tenantId)
    {
        // Body is a nullable int, so a null tenantId is accepted and sent as it is.
        IpcMsg<int?> request = new IpcMsg<int?>((int)IpcMsgType.LicenseChanged);
        request.Body = tenantId;

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(request));
    }

    public static Task<bool> NotifyDiskFullAsync(DiskSpaceNotificationMsg type)
    {
        // The DiskSpaceNotificationMsg argument goes into Body unchanged under the DiskFull code.
        IpcMsg<DiskSpaceNotificationMsg> mqMsg = new IpcMsg<DiskSpaceNotificationMsg>((int)IpcMsgType.DiskFull)
        {
            Body = type
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public async static Task<bool> IsLordaVoCommServiceOfflineAsync(int serviceId)
    {
        IpcMsg<int> request = new IpcMsg<int>((int)IpcMsgType.LordaVoCommOfflineServiceCheck);
        request.Body = serviceId;

        // This is a request/response call, unlike the publish methods above. The method awaits the
        // reply string before deciding the result.
        string strRet = await NotificationServiceClient.SendRpcMessageAsync("notification.request", JsonSerializer.Serialize(request));
        // A null or empty reply counts as false, meaning not offline. Otherwise Boolean.Parse
        // accepts "true" or "false" in any letter case, with surrounding whitespace. For example,
        // "True" gives true and "" gives false, while "1" throws FormatException out of the
        // returned task.
        if (String.IsNullOrEmpty(strRet))
            return false;
        else
            return Boolean.Parse(strRet);
    }

    public async static Task<bool> NotifyRetentionChangeAsync(int retentionInDays)
    {
        IpcMsg<int> request = new IpcMsg<int>((int)IpcMsgType.RetentionChange);
        request.Body = retentionInDays;

        // Retention changes go over the RPC path, so the caller gets the receiver's answer and not
        // just the publish outcome.
        string strRet = await NotificationServiceClient.SendRpcMessageAsync("notification.request", JsonSerializer.Serialize(request));
        if (String.IsNullOrEmpty(strRet))
            return false;
        else
            return Boolean.Parse(strRet);
    }

    public async static Task<bool> IsLordaVoEventServiceOfflineAsync(int serviceId)
    {
        IpcMsg<int> request = new IpcMsg<int>((int)IpcMsgType.LordaVoEventOfflineServiceCheck);
        request.Body = serviceId;

        // This matches IsLordaVoCommServiceOfflineAsync apart from the
        // LordaVoEventOfflineServiceCheck code, and it parses the reply by the same rules.
        string strRet = await NotificationServiceClient.SendRpcMessageAsync("notification.request", JsonSerializer.Serialize(request));
        if (String.IsNullOrEmpty(strRet))
            return false;
        else
            return Boolean.Parse(strRet);
    }

    public static Task<bool> NotifyToastMessageAsync(ToastNotificationMsg toastNotificationMsg)
    {
        // The ToastNotificationMsg is sent unchanged as Body under the ToastMessage code.
        IpcMsg<ToastNotificationMsg> mqMsg = new IpcMsg<ToastNotificationMsg>((int)IpcMsgType.ToastMessage)
        {
            Body = toastNotificationMsg
        };

        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }

    public static Task<bool> SendEmailOnEvent(EmailOnEventMsg emailOnEventMsg)
    {
        IpcMsg<EmailOnEventMsg> mqMsg = new IpcMsg<EmailOnEventMsg>((int)IpcMsgType.EmailOnEvent)
        {
            Body = emailOnEventMsg
        };

        // The publish task is returned directly, so callers must await it to learn whether the
        // email-on-event message was published.
        return PublishPersistMessageAsync("notification.request", JsonSerializer.Serialize(mqMsg));
    }
}
