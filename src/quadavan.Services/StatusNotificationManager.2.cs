/*
 * Collects per-user subscriptions to device status changes, records changed device uids as they
 * are reported, and delivers each user's batch as one app notification. A one-shot timer runs
 * every 2 seconds and is re-armed after each pass. A batch is sent only once the user's interval
 * has passed and something changed. The shared map and its NotificationInfo objects are updated
 * under _semSync, and _semSyncSendOnTimer serializes timer passes. Push messages and
 * report-complete messages are forwarded to the app notifier directly, without batching.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Abp;
using Abp.Localization;
using Abp.Notifications;
using Microsoft.Extensions.Logging;
using quadavan.DeviceControls.Dtos;
using quadavan.DeviceControls.Interface;         
using quadavan.Notifications;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    public class StatusNotificationManager : IStatusNotificationManager
    {
        private readonly ILordavoAppNotifier _appNotifier;
        /// <summary>
        /// Keyed by user id; each user has at most one registration, which is replaced whole on
        /// every re-registration.
        /// </summary>
        private ConcurrentDictionary<long, NotificationInfo> _registeredInfo;
        private Timer _notifyTimer;
        private readonly SemaphoreSlim _semSync;
        private readonly SemaphoreSlim _semSyncSendOnTimer;
        /// <summary>
        /// In milliseconds; used both as the timer delay and as the default per-user interval.
        /// </summary>
        private const long NotificationInterval = 2000;
        private readonly ILogger _logger;

        public StatusNotificationManager(ILordavoAppNotifier appNotifier, ILogger logger)
        {
            _logger = logger;
            
            _appNotifier = appNotifier;
            _registeredInfo = new ConcurrentDictionary<long, NotificationInfo>();
            // A period of 0 makes the timer fire once; OnTimerActivated re-arms it in its finally
            // block, so a new pass starts only 2 seconds after the previous one ends.
            _notifyTimer = new Timer(OnTimerActivated, null, NotificationInterval, 0);
            _semSync = new SemaphoreSlim(1, 1);
            _semSyncSendOnTimer = new SemaphoreSlim(1, 1);
        }
        /// <summary>
        /// async void, because a timer callback cannot return a Task. OperationCanceledException
        /// is ignored here; any other exception is logged so it cannot escape to the thread pool.
        /// </summary>
        private async void OnTimerActivated(Object? state)
        {
            try
            {
                await _semSyncSendOnTimer.WaitAsync();
                var curentTick = DateTime.UtcNow.Ticks;
                foreach (var info in _registeredInfo)
                {
                    // Ticks are 100 ns, so milliseconds × 10000 gives ticks; for example 5000 ms
                    // is 50,000,000 ticks. LastNotified starts at 0, so a user's first change goes
                    // out on the next pass.
                    if ((curentTick - info.Value.LastNotified > info.Value.NotifyInternal * 10000) && info.Value.HasStatusChanged)
                    {
                        await SendNotificationAsync(info.Key, info.Value);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Do nothing
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed status notification pass:{ex.Message}");
            }
            finally
            {
                _semSyncSendOnTimer.Release();
                _notifyTimer.Change(NotificationInterval, 0);
            }
        }
        public void RegisterStatusChangedForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval)
        {
            // Blocks synchronously; the remove and the add below form one step with respect to
            // NotifyStatusChangedAsync and SendNotificationAsync.
            _semSync.Wait();

            //Un-register
            _registeredInfo.Remove(userId, out _);
            if (devices != null && devices.Count > 0)
            {
                // notifyInterval is in seconds and converted to milliseconds; for example 3
                // becomes 3000, and null or zero or negative falls back to 2000.
                var info = new NotificationInfo { LastNotified = 0, TenantId = tenantId, TimeRegistered = DateTime.UtcNow.Ticks, NotifyInternal = (notifyInterval > 0 ? notifyInterval.Value * 1000 : NotificationInterval), HasStatusChanged = false, RegisteredDevices = new(), StatusChangedDevices = new() };
                foreach (var device in devices)
                {
                    // Widget names expand to type-wide uids built with id 0 and set
                    // DashboardDevices, which makes NotifyStatusChangedAsync match on device type;
                    // any other string is matched as an exact device uid.
                    if (device == "Widgets_ControllerStatus")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Controller, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_DoorUnlocked")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.DoorUnlock, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.ReaderUnlock, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.FloorUnlock, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Door, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_AreaAccessed")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.User, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_InputTestFailed")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.ControllerTest, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_DeviceFault")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.ControllerTest, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Door, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Lift, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Time, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Reader, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Floor, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Elevator, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_RecentHistoryLog")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.UserEvent, 0));
                        info.DashboardDevices = true;
                    }
                    else
                    {
                        info.RegisteredDevices.Add(device);
                    }
                }
                if (info.DashboardDevices)
                {
                    // Every dashboard registration also receives Bypass changes.
                    info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Bypass, 0));
                };
                _registeredInfo.TryAdd(userId, info);
            }
            _semSync.Release();
        }

        /// <summary>
        /// Send notification to client
        /// </summary>
        private async Task SendNotificationAsync(long userId, NotificationInfo info)
        {
            // The batch is serialized, then the timestamp is stamped and the list cleared inside
            // the lock, so changes recorded afterwards stay for the next send.
            await _semSync.WaitAsync(2000);
            var data = JsonSerializer.Serialize(info.StatusChangedDevices);
            _logger.LogInformation($"SendNotificationAsync to user {userId}:{data}");
            info.LastNotified = DateTime.UtcNow.Ticks;
            info.HasStatusChanged = false;
            info.StatusChangedDevices.Clear();
            _semSync.Release();
            try
            {
                // The notifier call runs outside the lock; if it fails, the warning is logged and
                // the cleared batch is not restored.
                await _appNotifier.SendNotificationAsync(new UserIdentifier(info.TenantId, userId),
                    "App.StatusChangedMessage", data, NotificationSeverity.Info);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed SendNotificationAsync to user {userId}:{ex.Message}");
            }
        }

        public async Task NotifyStatusChangedAsync(string deviceUid)
        {
            var currentTick = DateTime.UtcNow.Ticks;
            // Iterates a snapshot, so registrations added or removed during the loop do not affect
            // this call.
            foreach (var info in _registeredInfo.ToArray())
            {
                string checkUid;
                if (info.Value.DashboardDevices)
                {
                    //check type
                    var type = UidHelper.GetDeviceType(deviceUid);
                    // Builds the type-wide uid (id 0) for this device so it can be compared with
                    // the widget entries; for example any Door uid maps to the Door uid that
                    // Widgets_DoorUnlocked registered.
                    checkUid = UidHelper.BuildDeviceUid(type, 0);
                    if (info.Value.RegisteredDevices.FirstOrDefault(x => x == checkUid) != null)
                    {
                        await _semSync.WaitAsync();
                        info.Value.StatusChangedDevices.Add(deviceUid);
                        info.Value.HasStatusChanged = true;
                        _semSync.Release();
                        // The continue prevents a type match and an exact match from adding the
                        // same uid twice.
                        continue;
                    }
                }

                //check whole uid
                checkUid = deviceUid;
                // Exact-uid match, used for non-dashboard registrations and for dashboard ones
                // whose type did not match.
                if (!string.IsNullOrEmpty(info.Value.RegisteredDevices.FirstOrDefault(x => x == checkUid))) {
                    await _semSync.WaitAsync();
                    info.Value.StatusChangedDevices.Add(deviceUid);
                    info.Value.HasStatusChanged = true;
                    _semSync.Release();
                }
            }
        }

        public async Task SendPushNotificationAsync(NotificationMsg notificationMsg)
        {
            if (notificationMsg != null)
            {
                // The ResourceString is looked up in the "quadavan" localization source.
                LocalizableString msg = new LocalizableString(notificationMsg.ResourceString, "quadavan");
                // The resource string is looked up in the quadavan localization source, and the
                // event fields below are passed as its numbered placeholders "0" to "7".
                var eventcosInfo = JsonSerializer.Deserialize<EventCosInfo>(notificationMsg.EventInfo);

                IDictionary<string, object> dic = new Dictionary<string, object>
                {
                    { "0", eventcosInfo.EventInfoData.ControllerInfo },
                    { "1", eventcosInfo.EventInfoData.DeviceInfo },
                    { "2", eventcosInfo.EventInfoData.UserInfo },
                    { "3", eventcosInfo.EventInfoData.AreaInfo },
                    { "4", eventcosInfo.EventInfoData.ReaderInfo },
                    { "5", eventcosInfo.EventInfoData.FloorInfo },
                    { "6", eventcosInfo.EventInfoData.OtherInfo },
                    { "7", eventcosInfo.EventInfoData.EventText },
                };

                // Sent to user id 1 with no tenant, whoever raised the event.
                await _appNotifier.SendMessageAsync(new UserIdentifier(null,1), msg, dic, NotificationSeverity.Info);
            }
        }

        public async Task SendReportCompleteNotificationAsync(ReportNotificationMsg reportNotificationMsg)
        {
            if (reportNotificationMsg != null)
            {
                // The whole message is serialized as the payload and sent to the tenant and user
                // that the message names.
                var data = JsonSerializer.Serialize(reportNotificationMsg);
                await _appNotifier.SendNotificationAsync(new UserIdentifier(reportNotificationMsg.TenantId, reportNotificationMsg.UserId),
                    "App.ReportCompleteMessage", data, NotificationSeverity.Info);
            }
        }
    }
}
