/*
 * Tracks per-user device subscriptions and sends notifications through the app notifier. Three
 * registries keyed by user id hold status, learn-card and swipe-and-show subscriptions; each
 * Register method replaces a user's entry, and a null or empty device list only removes it.
 * NotifyStatusChangedAsync never sends: it records the changed uid on each matching status
 * subscriber, and a timer pass about every 2 seconds sends each batch as JSON once that user's own
 * interval has passed. Unknown-card and swipe-and-show messages go out at once to subscribers
 * listing the exact device uid, while push and report messages skip the registries.
 */
using Abp;
using Abp.Domain.Uow;
using Abp.Notifications;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Notifications;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Interfaces;
using quadavan.Services.RequestMessages;
using IAppNotifier = quadavan.Notifications.ILordavoAppNotifier;

namespace quadavan.Services
{
    public class StatusNotificationManager : IStatusNotificationManager
    {       
        private readonly ILordavoAppNotifier _appNotifier;            
        /// <summary>
        /// Status subscriptions by user id, written only by RegisterStatusChangedForNotification
        /// and read by NotifyStatusChangedAsync and the timer pass.
        /// </summary>
        private ConcurrentDictionary<long, NotificationInfo> _registeredInfo;

        /// <summary>
        /// One-shot timer: its period is 0, so it fires once per start or Change call, and
        /// OnTimerActivated re-arms it only after a pass finishes, so passes do not overlap.
        /// </summary>
        private Timer _notifyTimer;
        /// <summary>
        /// Guards registry replacement and the changed-device set and flags inside each
        /// NotificationInfo, which callers and the timer pass touch concurrently.
        /// </summary>
        private readonly SemaphoreSlim _semSync;
        private readonly SemaphoreSlim _semSyncSendOnTimer;
        /// <summary>
        /// In milliseconds: the first timer delay, the re-arm delay and the per-user default
        /// interval.
        /// </summary>
        private const long NotificationInterval = 2000;  // 2seconds

        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Learn-card and swipe-and-show subscriptions are matched per message and sent
        /// immediately, never batched by the timer.
        /// </summary>
        private ConcurrentDictionary<long,NotificationInfo> _registeredLearnCardInfo;
        private ConcurrentDictionary<long, NotificationInfo> _registeredSwipeAndShowInfo;

        public StatusNotificationManager(ILordavoAppNotifier appNotifier, Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
            _appNotifier = appNotifier;             
            _registeredInfo = new ConcurrentDictionary<long, NotificationInfo>();
            _registeredLearnCardInfo = new ConcurrentDictionary<long, NotificationInfo>();
            _registeredSwipeAndShowInfo = new ConcurrentDictionary<long, NotificationInfo>();
            // The first pass runs 2 seconds after construction; with a period of 0 the timer does
            // not repeat on its own.
            _notifyTimer = new Timer(OnTimerActivated, null, NotificationInterval, 0);
            _semSync = new SemaphoreSlim(1, 1);
            _semSyncSendOnTimer = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Timer callback that sends each user's pending batch. As an async void method it must not
        /// let exceptions escape, so the body catches them; the finally releases the pass lock and
        /// schedules the next pass 2 seconds after this one ends.
        /// </summary>
        private async void OnTimerActivated(object state)
        {
            try
            {
                await _semSyncSendOnTimer.WaitAsync();
                var currentTick = DateTime.UtcNow.Ticks;
                foreach (var noyifyInfo in _registeredInfo)
                {
                    // NotifyInternal is in milliseconds and ticks are 100 ns, hence the factor
                    // 10000. Example: a 5-second setting stores 5000, i.e. 50,000,000 ticks, so a
                    // user last notified 3 s ago is skipped and checked again on a later pass;
                    // LastNotified starts at 0, so a new subscriber's first change goes out on the
                    // next pass.
                    var dt = currentTick - noyifyInfo.Value.LastNotified;
                    if (dt > noyifyInfo.Value.NotifyInternal*10000)  // need convert to tick
                    {
                        // Users with nothing recorded since their last send get no message;
                        // enumerating the ConcurrentDictionary stays valid while registrations
                        // change.
                        if (noyifyInfo.Value.HasStatusChanged)
                        {
                            await SendNotificationAsync(noyifyInfo.Key, noyifyInfo.Value);
                        }
                    }                    
                }
            }
            catch (OperationCanceledException)
            {
                // The finally still runs on this path, so the timer is re-armed.
                return;
            }
            catch (Exception ex)
            {
                // The failure ends this pass, so users not yet reached wait for the next one.
                _logger.LogWarning($"Failed status notification pass:{ex.Message}");
            }
            finally
            {
                _semSyncSendOnTimer.Release();
                _notifyTimer.Change(NotificationInterval, 0);
            }
        }

        /// <summary>
        /// Replaces the user's status subscription. Dashboard widget names expand into generic
        /// device-type uids built with zero indices, and any other string is kept as an exact
        /// device uid. notifyInterval is in seconds: 3 becomes 3000 ms, while null, 0 or a negative
        /// value gives the 2000 ms default.
        /// </summary>
        public void RegisterStatusChangedForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval)
        {
            _semSync.Wait();
            // Removing first means a null or empty list simply unsubscribes the user.
            _registeredInfo.Remove(userId, out _);      
            if (((devices != null) && (devices.Count > 0)))
            {
                var info = new NotificationInfo
                {
                    LastNotified = 0,
                    TenantId = tenantId,
                    TimeRegistered = DateTime.UtcNow.Ticks,
                    NotifyInternal = (notifyInterval != null && notifyInterval > 0) ? notifyInterval.Value * 1000 : NotificationInterval,
                    HasStatusChanged = false,
                    RegisteredDevices = new List<string>(),
                    StatusChangedDevices = new HashSet<string>()
                };                
                foreach (string device in devices)
                {
                    if (device == "Widgets_ControllerStatus")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.CONTROLLER,0,0));
                        // DashboardDevices makes NotifyStatusChangedAsync match this user on
                        // device type rather than on exact uid.
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_DoorUnlocked")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.MAGLOCK, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.MAGNETIC, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.BOLT, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.DOORONTROLLER, 0, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_AreaAccessed")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.AREA, 0, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_InputTestFailed")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.INPUT, 0, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_DeviceFault")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.INPUT, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.DOORONTROLLER, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.READER, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.EXPANDER, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.DCM, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.ANTISTICKPASSBACK, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.FLOOR, 0, 0));
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.OFFLINEOPERATOR, 0, 0));
                        info.DashboardDevices = true;
                    }
                    else if (device == "Widgets_RecentHistoryLog")
                    {
                        info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.Event, 0, 0));
                        info.DashboardDevices = true;
                    }
                    else
                    {
                        info.RegisteredDevices.Add(device);
                    }
                }

                // Set when at least one widget name was given, so any widget selection adds the
                // WidgetRefresh type exactly once.
                if (info.DashboardDevices)
                {
                    //Notify a message for widget refresh
                    info.RegisteredDevices.Add(UidHelper.BuildDeviceUid(DeviceType.WidgetRefresh, 0, 0));
                }
                
                // The only writes to _registeredInfo happen here under _semSync, after the Remove
                // above, so this TryAdd does not meet an existing key.
                _registeredInfo.TryAdd(userId, info);
            }
            _semSync.Release();
        }

        /// <summary>
        /// Replaces the user's learn-card subscription under _semSync; device strings are kept as
        /// given, with no widget expansion, and matched exactly by NotifyUnknowCardAsync, and a
        /// null or empty list only unsubscribes.
        /// </summary>
        public void RegisterLearnCardForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval)
        {
            _semSync.Wait();
            _registeredLearnCardInfo.Remove(userId, out _);
            if (((devices != null) && (devices.Count > 0)))
            {
                var info = new NotificationInfo
                {
                    LastNotified = 0,
                    TenantId = tenantId,
                    TimeRegistered = DateTime.UtcNow.Ticks,
                    NotifyInternal = (notifyInterval != null && notifyInterval > 0) ? notifyInterval.Value * 1000 : NotificationInterval,
                    HasStatusChanged = false,
                    RegisteredDevices = new List<string>(),
                    StatusChangedDevices = new HashSet<string>()
                };

                foreach (string device in devices)
                {
                    info.RegisteredDevices.Add(device);                   
                }
                _registeredLearnCardInfo.TryAdd(userId, info);
            }
            _semSync.Release();
        }

        /// <summary>
        /// Serializes the pending uids, then under _semSync clears the batch, drops the changed
        /// flag and stamps LastNotified, so changes recorded afterwards form the next batch. The
        /// notifier call runs outside the lock so NotifyStatusChangedAsync is not held up by it,
        /// and its failure is only logged, letting the timer pass go on to other users.
        /// </summary>
        private async Task SendNotificationAsync(long userId, NotificationInfo info)
        {
            await _semSync.WaitAsync(2000);
            var json = JsonSerializer.Serialize(info.StatusChangedDevices);
            _logger.LogInformation($"SendNotificationAsync to user {userId}:{json}");
            // The user's interval is measured from this send, not from the change.
            info.LastNotified = DateTime.UtcNow.Ticks;
            info.HasStatusChanged = false;
            info.StatusChangedDevices.Clear();

            _semSync.Release();

            try
            {
                await _appNotifier.SendNotificationAsync(
                new UserIdentifier(info.TenantId, userId),
                "App.StatusChangedMessage",
                json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed SendNotificationAsync to user {userId}:{ex.Message}");
            }
            
        }

        /// <summary>
        /// Records a status change for every status subscriber it concerns and leaves sending to
        /// the timer pass. The registry is copied with ToArray so the loop works on a fixed list
        /// even if registrations change meanwhile.
        /// </summary>
        public async Task NotifyStatusChangedAsync(string deviceUid)
        {
            long tickNow = DateTime.UtcNow.Ticks;
            foreach (var info in _registeredInfo.ToArray())
            {
                // Use wide notify for dashboard devices
                bool checkDevice = info.Value.DashboardDevices;
                if (checkDevice)
                {                  
                    // Dashboard subscribers hold generic type uids, so the incoming uid is reduced
                    // to its type with zero indices and compared with those.
                    DeviceType deviceType = UidHelper.GetDeviceType(deviceUid);
                    string checkUid = UidHelper.BuildDeviceUid(deviceType, 0, 0);
                    var uidMatchApply = info.Value.RegisteredDevices.FirstOrDefault(x => x == checkUid);
                    checkDevice = uidMatchApply != null ? true : false;
                }
                // A dashboard subscriber whose type check failed still falls through to the
                // exact-uid check, so devices they listed individually reach them too.
                if (checkDevice == false)
                {
                    var uidMatchCmd = info.Value.RegisteredDevices.FirstOrDefault(x => x == deviceUid);
                    // An empty registered string is not treated as a match, even for an empty
                    // deviceUid.
                    checkDevice = ((uidMatchCmd != null) && (!String.IsNullOrEmpty(uidMatchCmd)));
                }             

                if (checkDevice == false)
                {
                    continue;
                }
                // Recording happens under _semSync so it cannot interleave with
                // SendNotificationAsync clearing the same set; the HashSet keeps a device that
                // changes repeatedly within one interval to a single entry.
                await _semSync.WaitAsync();
                info.Value.StatusChangedDevices.Add(deviceUid);
                info.Value.HasStatusChanged = true;
                _semSync.Release();
            }
        }

        /// <summary>
        /// Send push notification
        /// </summary>
        /// <param name="notificationMsg"></param>
        /// <returns></returns>
        public async Task SendPushNotificationAsync(NotificationMsg notificationMsg)
        {
            if (notificationMsg != null)
            {
                var locaMsg = new Abp.Localization.LocalizableString(notificationMsg.ResourceString, "quadavan");
                // EventInfo holds JSON for EventCosInfo; its eight EventInfoData parts become
                // values under keys "0" to "7" in the order listed.
                var eventInfoCos = JsonSerializer.Deserialize<EventCosInfo>(notificationMsg.EventInfo);
                var eventInfo = new Dictionary<string, object>
                {
                    { "0", eventInfoCos.EventInfoData.ControllerInfo },
                    { "1", eventInfoCos.EventInfoData.DeviceInfo },
                    { "2", eventInfoCos.EventInfoData.UserInfo },
                    { "3", eventInfoCos.EventInfoData.AreaInfo },
                    { "4", eventInfoCos.EventInfoData.ReaderInfo },
                    { "5", eventInfoCos.EventInfoData.FloorInfo },
                    { "6", eventInfoCos.EventInfoData.OtherInfo },
                    { "7", eventInfoCos.EventInfoData.EventText },
                };
                // Goes to user id 1 with no tenant, independent of any registration.
                await ((IAppNotifier)_appNotifier).SendMessageAsync(new UserIdentifier(null, 1),  locaMsg, eventInfo);
            }
        }

        /// <summary>
        /// Sends the whole message as JSON to the tenant and user named inside it; there is no
        /// catch here, so a notifier failure reaches the caller.
        /// </summary>
        public async Task SendReportCompleteNotificationAsync(ReportNotificationMsg reportNotificationMsg)
        {
            if (reportNotificationMsg != null)
            {
                var json = JsonSerializer.Serialize(reportNotificationMsg);
                await _appNotifier.SendNotificationAsync(
                new UserIdentifier(reportNotificationMsg.TenantId, reportNotificationMsg.UserId),
                "App.ReportCompleteMessage",
                json);
            }
        }

        /// <summary>
        /// Sends the card data straight away to each learn-card subscriber whose list holds the
        /// message's exact device uid; a null message sends nothing, and one user's failed send is
        /// logged without stopping the others.
        /// </summary>
        public async Task NotifyUnknowCardAsync(UnknownCardInfoMsg unknowCardInfoMsg)
        {
            foreach (var info in _registeredLearnCardInfo.ToArray())
            {
                long userId = info.Key;
                if(unknowCardInfoMsg != null)
                {
                    var checkDevice = info.Value.RegisteredDevices.FirstOrDefault(x => x == unknowCardInfoMsg.DeviceUid);
                    if ((checkDevice != null)&&(!String.IsNullOrEmpty(checkDevice)))
                    {
                        try
                        {
                            await _appNotifier.SendNotificationAsync(
                                new UserIdentifier(info.Value.TenantId, userId),
                                "App.UnknownCardMessage",
                                unknowCardInfoMsg.CardData);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"Failed SendNotificationAsync to user {userId}:{ex.Message}");
                        }
                    }
                }                                                
            }
        }

        /// <summary>
        /// Same immediate, exact-uid routing for swipe-and-show subscribers, except that the whole
        /// message is sent as JSON.
        /// </summary>
        public async Task NotifySwipeAndShowAsync(SwipeAndShowInfoMsg swipeAndShowInfoMsg)
        {
            foreach (var info in _registeredSwipeAndShowInfo.ToArray())
            {   
                long userId = info.Key;
                if (swipeAndShowInfoMsg != null)
                {
                    var checkDevice = info.Value.RegisteredDevices.FirstOrDefault(x => x == swipeAndShowInfoMsg.DeviceUid);
                    if ((checkDevice != null) && (!String.IsNullOrEmpty(checkDevice)))
                    {
                        try
                        {          
                            var swipeInfoJson = JsonSerializer.Serialize(swipeAndShowInfoMsg);
                            await _appNotifier.SendNotificationAsync(
                            new UserIdentifier(info.Value.TenantId, userId),
                            "App.SwipeAndShowMessage",
                            swipeInfoJson);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"Failed SendNotificationAsync to user {userId}:{ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the user's swipe-and-show subscription in the same way as the learn-card
        /// method; this is the only writer of the registry NotifySwipeAndShowAsync reads.
        /// </summary>
        public void RegisterSwipeAndShowForNotification(int? tenantId, long userId, IList<string> devices, int? notifyInterval)
        {
            _semSync.Wait();
            _registeredSwipeAndShowInfo.Remove(userId, out _);
            if (((devices != null) && (devices.Count > 0)))
            {
                var info = new NotificationInfo
                {
                    LastNotified = 0,
                    TenantId = tenantId,
                    TimeRegistered = DateTime.UtcNow.Ticks,
                    NotifyInternal = (notifyInterval != null && notifyInterval > 0) ? notifyInterval.Value * 1000 : NotificationInterval,
                    HasStatusChanged = false,
                    RegisteredDevices = new List<string>(),
                    StatusChangedDevices = new HashSet<string>()
                };
                foreach (string device in devices)
                {
                    info.RegisteredDevices.Add(device);
                }
                _registeredSwipeAndShowInfo.TryAdd(userId, info);
            }
            _semSync.Release();
        }
    }
}
