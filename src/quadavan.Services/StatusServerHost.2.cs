/*
 * Watches for comms and event servers going offline, and relays notification messages that arrive
 * over RPC. A one-shot timer, armed in the constructor, runs a background check that reads
 * heartbeat timestamps from the distributed cache. When the panel service changes state, it
 * rewrites controller statuses or asks the panel service to restore them, and then signals
 * clients. The RPC handler reads each message's header type and passes the body to the status
 * notification manager, the app notifier, the emailer or the history purge manager. Status queries
 * are answered from the two offline flags that the timer last stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Abp;
using Abp.Authorization.Users;
using Abp.Dependency;

using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Notifications;
using Abp.RealTime;
using Abp.UI;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

using quadavan;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Notifications;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceDistribution;
using quadavan.Service;
using quadavan.Services;
using quadavan.Service.Models.Printer;

using System.Threading;

namespace quadavan
{
    /// <summary>
    /// Listens on the notification queue with the binding key set in the constructor.
    /// OnRpcMessageReceived and the timer callback share the two offline flags: the callback writes
    /// them and the status-query cases read them.
    /// </summary>
    public class StatusServerHost : LordavoRpcServiceBase, ISingletonDependency
    {
        private readonly IDistributedCache _distributedCache;
        /// <summary>
        /// The logger is typed on ServiceDistribution, and the same instance is handed to the
        /// StatusNotificationManager built in the constructor.
        /// </summary>
        private readonly ILogger<ServiceDistribution> _logger;
        private readonly ILordavoAppNotifier _appNotifier;
        private readonly IOnlineClientManager _onlineClientManager;
        /// <summary>
        /// A settable property, not a constructor parameter, so it must be set before an
        /// EmailOnEvent message arrives.
        /// </summary>
        public UserManager UserManager { get; set; }

        private readonly IStatusNotificationManager _statusNotificationManager;
        /// <summary>
        /// A one-shot timer (period 0), re-armed only in the callback's finally block, so a new
        /// check can never start while one is still running.
        /// </summary>
        private readonly Timer _checkServerTimer;

        /// <summary>
        /// Keep-alive interval in milliseconds. It is both the time between checks and the base for
        /// the heartbeat age limit.
        /// </summary>
        private int _checkServiceInterval = 60000;
        /// <summary>
        /// How many keep-alive intervals a heartbeat may age before its server counts as offline.
        /// With the defaults the limit is 60000 × 3 = 180000 ms.
        /// </summary>
        private int _checkServiceIntervalMultiplier = 3;
        private readonly HistoryPurgeManager _historyPurgeManager;

        /// <summary>
        /// The last panel (comms) and event service states the timer saw. Both start false, so a
        /// server already down at startup still counts as a change on the first check.
        /// </summary>
        private bool _panelServiceOffline;
        private bool _eventServiceOffline;

        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<Device> _deviceRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ILordavoUserEmailer _userEmailer;

        protected IServicePermissionManager _servicePermissionManager;
        protected IWmsRegionsAppService _wmsRegionsAppService;
        public StatusServerHost(IRepository<DeviceStatus> deviceStatusRepository,
            IRepository<Device> deviceRepository,
            IUnitOfWorkManager unitOfWorkManager,
            ILordavoAppNotifier appNotifier,
            IOnlineClientManager onlineClientManager,
            IDistributedCache distributedCache,
            ILogger<ServiceDistribution> logger,
            ILordavoUserEmailer userEmailer,

            IServicePermissionManager servicePermissionManager,
            IWmsRegionsAppService wmsRegionsAppService,
            IServiceResourceManager serviceResourceManager,
            HistoryPurgeManager historyPurgeManager) : base(queueName: "lordavo.NotificationService", bindingKey: "notification.*")
        {
            _appNotifier = appNotifier;
            _onlineClientManager = onlineClientManager;
            _distributedCache = distributedCache;

            _logger = logger;


            // Built here from the notifier and logger rather than injected, so each host owns its
            // own manager.
            _statusNotificationManager = new StatusNotificationManager(appNotifier, logger);

            _deviceStatusRepository = deviceStatusRepository;
            _deviceRepository = deviceRepository;
            _unitOfWorkManager = unitOfWorkManager;

            _servicePermissionManager = servicePermissionManager;
            _wmsRegionsAppService = wmsRegionsAppService;
            _historyPurgeManager = historyPurgeManager;

            _userEmailer = userEmailer;

            // Database settings override the defaults only when positive. A zero or negative
            // value, or no settings at all, leaves the defaults in place.
            ServiceSettings settings = serviceResourceManager.GetServiceSettings();
            if (settings is not null)
            {
                int workInterval = settings.CommServAliveCheckMultiplier;
                if (workInterval > 0)
                {
                    _checkServiceIntervalMultiplier = workInterval;
                }

                // seconds in database
                workInterval = settings.KeepAliveIntervalInSec;
                if (workInterval > 0)
                {
                    // For example, KeepAliveIntervalInSec = 30 gives 30000 ms between checks, and
                    // with a multiplier of 3 the age limit becomes 90000 ms.
                    _checkServiceInterval = workInterval * 1000; // milliseconds
                }
            }


            _logger.LogDebug($"Server keep alive interval set to {_checkServiceInterval / 1000}s");
            _logger.LogDebug($"Commservice check multiplier set to {_checkServiceIntervalMultiplier}");

            // The first check runs one full interval after construction. No period is set, so
            // later checks depend on OnTimerActivated re-arming the timer.
            _checkServerTimer = new(OnTimerActivated, null, _checkServiceInterval, 0);

        }



        /// <summary>
        /// Returns at once and runs the check on the thread pool. The timer is re-armed only after
        /// the work ends, so the gap between checks is the interval plus the time the check itself
        /// takes.
        /// </summary>
        private void OnTimerActivated(object state)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Only server id 1 is checked. Each helper returns true (offline) if that
                    // server is missing from the registry or its heartbeat is stale.
                    bool panelServiceOffline = await CheckCommsServiceAsync(1);
                    bool eventServiceOffline = await CheckEventServiceAsync(1);
                    bool notifyOnlineStatus = false;

                    // Acts only when the state changes, so a service that stays offline does not
                    // rewrite controller statuses on every tick.
                    if (_panelServiceOffline != panelServiceOffline)
                    {
                        if (panelServiceOffline)
                        {
                            // Offline transition: controller rows that show a comm-server event
                            // are rewritten to panel offline.
                            SetControllerStatusToOffline();
                        }
                        else
                        {
                            // Back-online transition: asks the panel service on server 1's queue
                            // to set the controllers' online state again.
                            await PanelCommsServiceClient.SetControllersOnlineStateAsync(ServiceDistnHelper.GetPanelServerQueue(1), 1);
                        }

                        _panelServiceOffline = panelServiceOffline;
                        notifyOnlineStatus = true;
                    }

                    // The event service has no side effects of its own, but a change in its state
                    // still triggers the client notification below.
                    if (_eventServiceOffline != eventServiceOffline)
                    {
                        _eventServiceOffline = eventServiceOffline;
                        notifyOnlineStatus = true;
                    }

                    if (notifyOnlineStatus)
                    {
                        // One license-changed notification per tick, even if both services changed
                        // together.
                        await NotificationServiceClient.NotifyLicenseChangedAsync(1);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and nothing more. Because a flag is stored only after
                    // its branch succeeds, an exception before then means the same change is tried
                    // again on the next tick.
                    _logger.LogWarning($"{this} OnTimerActivated: {ex.Message}");
                }
                finally
                {
                    // Runs whether the check succeeded or failed, which keeps the periodic check
                    // alive after errors.
                    _checkServerTimer.Change(_checkServiceInterval, 0);
                }
            });
        }

        /// <summary>
        /// Deserializes once as IpcMsg&lt;object&gt; to read only the header type. Each case that
        /// needs a body deserializes the raw text again into its own typed message. Returns an
        /// empty string except for the two status queries.
        /// </summary>
        protected override async Task<string> OnRpcMessageReceived(string routingKey, string qMessage)
        {
            IpcMsg<object> receivedMsg = JsonSerializer.Deserialize<IpcMsg<object>>(qMessage);
            string answerText = string.Empty;

            if (receivedMsg != null)
            {
                switch ((IpcMsgType)receivedMsg.Header.MessageType)
                {
                    // These status and event types are accepted and ignored here, the same as the
                    // default case, and get an empty reply.
                    case IpcMsgType.ControllerStatus:
                    case IpcMsgType.DoorStatus:
                    case IpcMsgType.ReaderStatus:
                    case IpcMsgType.OutputStatus:
                    case IpcMsgType.AuxReaderStatus:
                    case IpcMsgType.AuxReaderSwipes:
                    case IpcMsgType.InputStatus:
                    case IpcMsgType.AuxInputStatus:
                    case IpcMsgType.SensorStatus:
                    case IpcMsgType.AuxOutShortStatus:
                    case IpcMsgType.AuxOutOverStatus:
                    case IpcMsgType.AlarmsClresEvent:
                    case IpcMsgType.PmEnrollmentProgress:
                    case IpcMsgType.PmPersonAdded:
                        break;

                    case IpcMsgType.PushNotification:
                        {
                            IpcMsg<NotificationMsg> notificationMsg = JsonSerializer.Deserialize<IpcMsg<NotificationMsg>>(qMessage);
                            // The body is passed on even when null, so the manager must handle a
                            // missing body.
                            await _statusNotificationManager.SendPushNotificationAsync(notificationMsg?.Body);

                            break;
                        }

                    case IpcMsgType.IpcNotifyStatusChanged: // 25
                        {
                            IpcMsg<StatusInfoMsg> notifyMsg = JsonSerializer.Deserialize<IpcMsg<StatusInfoMsg>>(qMessage);
                            if (notifyMsg?.Body != null)
                            {
                                await _statusNotificationManager.NotifyStatusChangedAsync(notifyMsg.Body.DeviceUid);
                            }

                            break;
                        }

                    case IpcMsgType.IpcRegisterStatusNotification: // 26
                        {
                            IpcMsg<RegisterNotificationMsg> registerMsg = JsonSerializer.Deserialize<IpcMsg<RegisterNotificationMsg>>(qMessage);
                            if (registerMsg?.Body != null)
                            {
                                // The tenant, user, device UIDs and interval are stored by the
                                // manager, and later NotifyStatusChanged messages are matched
                                // against them.
                                _statusNotificationManager.RegisterStatusChangedForNotification(registerMsg.Body.TenantId, registerMsg.Body.UserId, registerMsg.Body.DeviceUids, registerMsg.Body.NotifyInterval);
                            }

                            break;
                        }

                    case IpcMsgType.IpcRegisterPrintmanagerEnrollNotification: // 50
                        {
                            IpcMsg<RegisterNotificationMsg> registerMsg = JsonSerializer.Deserialize<IpcMsg<RegisterNotificationMsg>>(qMessage);
                            if (registerMsg?.Body != null)
                            {
                                // The registration shape is shared with the status case; only the
                                // manager method differs.
                                _statusNotificationManager.RegisterLearnCardForNotification(registerMsg.Body.TenantId, registerMsg.Body.UserId, registerMsg.Body.DeviceUids, registerMsg.Body.NotifyInterval);
                            }

                            break;
                        }

                    case IpcMsgType.IpcRegisterPrintmanagerPersonAddedNotification:
                        {
                            IpcMsg<RegisterNotificationMsg> registerMsg = JsonSerializer.Deserialize<IpcMsg<RegisterNotificationMsg>>(qMessage);
                            if (registerMsg?.Body != null)
                            {
                                _statusNotificationManager.RegisterSwipeAndShowForNotification(registerMsg.Body.TenantId, registerMsg.Body.UserId, registerMsg.Body.DeviceUids, registerMsg.Body.NotifyInterval);
                            }

                            break;
                        }


                    case IpcMsgType.IpcNotifyUnknowCard:
                        {
                            IpcMsg<UnknownCardInfoMsg> msg = JsonSerializer.Deserialize<IpcMsg<UnknownCardInfoMsg>>(qMessage);
                            if (msg?.Body != null)
                            {
                                await _statusNotificationManager.NotifyUnknowCardAsync(msg.Body);
                            }

                            break;
                        }

                    case IpcMsgType.IpcNotifyPersonSwipedAndShown:
                        {
                            IpcMsg<SwipeAndShowInfoMsg> swipeAndShowMsg = JsonSerializer.Deserialize<IpcMsg<SwipeAndShowInfoMsg>>(qMessage);
                            if (swipeAndShowMsg?.Body != null)
                            {
                                await _statusNotificationManager.NotifySwipeAndShowAsync(swipeAndShowMsg.Body);
                            }

                            break;
                        }

                    case IpcMsgType.ReportComplete: // 31
                        {
                            IpcMsg<ReportNotificationMsg> notifyReportMsg = JsonSerializer.Deserialize<IpcMsg<ReportNotificationMsg>>(qMessage);
                            // Like the push case, a null body is passed through rather than
                            // filtered.
                            await _statusNotificationManager.SendReportCompleteNotificationAsync(notifyReportMsg?.Body);

                            break;
                        }

                    case IpcMsgType.AlarmChangedEvent:
                        {
                            await ProcessAlarmChangedNotification(qMessage);

                            break;
                        }

                    case IpcMsgType.SysLicChangedEvent: // 40
                        {
                            await ProcessLicenseChangedNotification(qMessage);

                            break;
                        }

                    case IpcMsgType.DiskSpaceLowEvent: // 48
                        {
                            await ProcessDiskFullNotification(qMessage);

                            break;
                        }


                    // control services online status retrieval
                    case IpcMsgType.GetCommSvrStatus: // 43
                        {
                            // Replies with bool.ToString(), "True" or "False", where "True" means
                            // the comms server was offline at the last check. The value is only as
                            // fresh as the last timer tick.
                            answerText = _panelServiceOffline.ToString();
                            break;
                        }

                    case IpcMsgType.GetEventSvrStatus: // 47
                        {
                            answerText = _eventServiceOffline.ToString();
                            break;
                        }


                    case IpcMsgType.ToastMessage:  // 42
                        {
                            await ProcessToastMessageNotification(qMessage);
                            break;
                        }

                    case IpcMsgType.EmailOnEvent:  // 45
                        {
                            await ProcessEmailNotification(qMessage);
                            break;
                        }
                    case IpcMsgType.HistoryRetentionChanged: //49
                        {
                            await ProcessHistoryRetentionChangeNotification(qMessage);
                            break;
                        }

                    default:
                        break;
                }
            }

            return answerText;
        }

        /// <summary>
        /// The retention value in the body is read, but the purge call is made without arguments,
        /// so the purge manager works out the retention period itself.
        /// </summary>
        private async Task ProcessHistoryRetentionChangeNotification(string msg)
        {
            var notificationMsg = JsonSerializer.Deserialize<IpcMsg<int>>(msg);
            var days = notificationMsg?.Body;
            await _historyPurgeManager.OnPurge();
        }
        private async Task ProcessToastMessageNotification(string msg)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                ToastNotificationMsg body = JsonSerializer.Deserialize<IpcMsg<ToastNotificationMsg>>(msg)?.Body;
                if (body != null)
                {
                    // Goes to one user only. The resource text is serialized to JSON to form the
                    // notification payload.
                    await _appNotifier.SendNotificationAsync(new UserIdentifier(body.TenantId, body.UserId), "App.ToastMessage", JsonSerializer.Serialize(body.ResourceTextMessage), NotificationSeverity.Info);
                }
            }
        }


        /// <summary>
        /// Emails every operator flagged EmailOnEvent whose region permission covers the event's
        /// region. Each check opens its own unit of work.
        /// </summary>
        private async Task ProcessEmailNotification(string msg)
        {
            var emailMsg = JsonSerializer.Deserialize<IpcMsg<EmailOnEventMsg>>(msg);

            // A DbContext created directly, outside the ABP unit of work, used only to enumerate
            // operators.
            using (var dbContext = quadavanServiceDbContext.CreateDbContext())
            {
                var operators = dbContext.Operators.Where(x => x.EmailOnEvent == true);
                foreach (var op in operators)
                {
                    // The user is loaded before the permission check because SendEmailOnEvent
                    // needs the user entity, not just the id.
                    var user = await UserManager.GetUserByIdAsync(op.UserId);

                    // user regionId
                    int? regionId = emailMsg?.Body.RegionId;

                    if (await CheckAllowedRegionPermission(regionId, op.UserId))
                    {
                        // Subject text is "OccurredTime, EventDescription". A null ExtraInfo
                        // becomes an empty string.
                        await _userEmailer.SendEmailOnEvent(user, $"{emailMsg?.Body.OccurredTime}, {emailMsg?.Body.EventDescription}", emailMsg?.Body.ExtraInfo ?? "");
                    }
                }
            }
        }

        /// <summary>
        /// Runs inside a new transactional unit of work (RequiresNew, 120 s timeout) so the
        /// permission is read fresh and not from an outer scope. Access is granted with full
        /// access, when the entity has no region, or when the user's RegionIds contain the region.
        /// A null permission record denies access.
        /// </summary>
        protected async Task<bool> CheckAllowedRegionPermission(int? entityRegionId, long userId)
        {
            // refresh data
            using (var unitOfWorkScope = _unitOfWorkManager.Begin(new UnitOfWorkOptions { IsTransactional = true, Scope = System.Transactions.TransactionScopeOption.RequiresNew, Timeout = TimeSpan.FromSeconds(120) }))
            {
                UserPermissionInfo userPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(userId);
                return userPermission != null && (userPermission.FullAccess || (!entityRegionId.HasValue || userPermission.RegionIds.Contains(entityRegionId.Value)));
            }
        }

        /// <summary>
        /// Collects the distinct user ids of online clients for one tenant. Nullable equality is
        /// used, so a null tenantId matches only clients whose TenantId is also null. Clients
        /// without a user id are skipped.
        /// </summary>
        private async Task<List<long>> GetAllActiveClients(int? tenantId)
        {
            List<long> usersList = new();

            IReadOnlyList<IOnlineClient> allClients = await _onlineClientManager.GetAllClientsAsync();
            foreach (IOnlineClient client in allClients)
            {
                if (client.TenantId == tenantId)
                {
                    if (client.UserId.HasValue)
                    {
                        // A user with several connections appears once, so each user receives one
                        // notification per event.
                        if (!usersList.Contains(client.UserId.Value))
                        {
                            usersList.Add(client.UserId.Value);
                        }
                    }
                }
            }

            return usersList;
        }

        /// <summary>
        /// Sends the alarm body, serialized, to every online user of the alarm's tenant. Offline
        /// users get nothing.
        /// </summary>
        private async Task ProcessAlarmChangedNotification(string msg)
        {
            IpcMsg<AlarmNotificationMsg> alarmMsg = JsonSerializer.Deserialize<IpcMsg<AlarmNotificationMsg>>(msg);

            int? tenantId = alarmMsg?.Body.TenantId;
            List<long> usersList = await GetAllActiveClients(tenantId);
            foreach (long userId in usersList)
            {
                await _appNotifier.SendNotificationAsync(new UserIdentifier(tenantId, userId), "App.AlarmChangedMessage", JsonSerializer.Serialize(alarmMsg?.Body), NotificationSeverity.Info);
            }
        }

        private async Task ProcessLicenseChangedNotification(string msg)
        {
            // The body is just the tenant id. It is used both to pick the online users and as the
            // serialized notification payload.
            IpcMsg<int?> licenseChangedMsg = JsonSerializer.Deserialize<IpcMsg<int?>>(msg);

            int? tenantId = licenseChangedMsg?.Body;
            List<long> usersList = await GetAllActiveClients(tenantId);
            foreach (long userId in usersList)
            {
                await _appNotifier.SendNotificationAsync(new UserIdentifier(tenantId, userId), "App.LicenseChangedMessage", JsonSerializer.Serialize(licenseChangedMsg?.Body), NotificationSeverity.Info);
            }
        }


        private async Task ProcessDiskFullNotification(string msg)
        {
            IpcMsg<DiskSpaceNotificationMsg> notificationMsg = JsonSerializer.Deserialize<IpcMsg<DiskSpaceNotificationMsg>>(msg);
            // Finds the tenant's online users the same way as the alarm and license handlers.
            int? tenantId = notificationMsg?.Body.TenantId;

            List<long> usersList = await GetAllActiveClients(tenantId);
            foreach (long userId in usersList)
            {
            }
        }

        /// <summary>
        /// Runs synchronously inside its own unit of work. Changes to the tracked entities are
        /// saved when Complete is called, and a throw before that discards them.
        /// </summary>
        private void SetControllerStatusToOffline()
        {
            using (var unitOfWorkManager = _unitOfWorkManager.Begin())
            {
                // Status event codes that mean the controller's link depends on the comm server.
                // Only rows holding one of these are switched to offline.
                List<int> eventIds = new() {
                    Constants.EventCommServerUnavailable,
                    Constants.EventCommandServerDisconnect,
                    Constants.EventCommandServerConnected };

                var stats = _deviceStatusRepository.GetAll();
                var devices = _deviceRepository.GetAll();

                // Joins statuses to devices on StatusUid = DeviceUid and keeps only controller
                // devices. The query is materialized with ToList so the rows can be changed in the
                // loop.
                var offlineStats = stats.Join(devices, stat => stat.StatusUid, dev => dev.DeviceUid, (stat, dev) => new { stat, dev })
                    .Where(h => eventIds.Contains(h.stat.EventCode) && h.dev.Type == DeviceType.Controller)
                    .Select(h => h.stat).ToList();

                foreach (var stat in offlineStats)
                {
                    stat.EventCode = Constants.EventPanelOffline;
                    // The status filter is rebuilt to match the new event code; the resource text
                    // is set to the enum's name.
                    stat.StatusFilter = UidHelper.BuildStatusFilter(DeviceType.Controller, EventCode.EventPanelOffline);
                    stat.ResourceText = $"{EventCode.EventPanelOffline}";
                }

                unitOfWorkManager.Complete();
            }
        }

        /// <summary>
        /// Reads the server list from the "RegisteredPanelServers" cache key. For each server it
        /// reads its heartbeat, a DateTime.Now tick count stored as a string under that server's
        /// queue name. It returns the idle result for the requested server id.
        /// </summary>
        public async Task<bool> CheckCommsServiceAsync(int serverId)
        {
            // get comms server instances
            string dataString = await _distributedCache.GetStringAsync("RegisteredPanelServers");
            if (dataString != null)
            {
                List<ControllerServerInfo> servers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(dataString);
                if (servers != null)
                {
                    foreach (var server in servers)
                    {
                        string commsCacheKey = ServiceDistnHelper.GetPanelServerQueue(server.ServerId);
                        string cachedTime = await _distributedCache.GetStringAsync(commsCacheKey);

                        // A missing heartbeat entry counts as offline without any age check.
                        bool idle = (cachedTime == null);
                        if (!idle)
                        {
                            long startTicks = Convert.ToInt64(cachedTime);
                            // Dividing by TicksPerMillisecond gives the age in milliseconds,
                            // despite the variable name. It is compared with the millisecond limit
                            // below.
                            long ageInSeconds = (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond;

                            // The cast to long keeps the product from overflowing int. For
                            // example, 60000 × 3 = 180000 ms, so a heartbeat written 200000 ms ago
                            // is idle.
                            idle = ageInSeconds > ((long)_checkServiceInterval * _checkServiceIntervalMultiplier);
                            _logger.LogDebug($"Comms server status cached age {ageInSeconds}ms");
                        }

                        if (idle)
                        {
                            _logger.LogWarning($"Detected comms server {server.ServerId} offline");
                        }
                        else
                        {
                            _logger.LogInformation($"Detected comms server {server.ServerId} online");

                        }

                        // Returns as soon as the requested server is found. Servers later in the
                        // list are not checked or logged on this call.
                        if (serverId == server.ServerId)
                        {
                            return idle;
                        }

                    }
                }
            }


            // Reached when the registry entry is missing, fails to deserialize to a list, or lacks
            // the requested id. Each of these is reported as offline.
            return true;
        }


        /// <summary>
        /// Same as CheckCommsServiceAsync, but uses the "RegisteredEventServers" list and each
        /// event server's queue name as its heartbeat key.
        /// </summary>
        public async Task<bool> CheckEventServiceAsync(int serverId)
        {
            // get event server instances
            string dataString = await _distributedCache.GetStringAsync("RegisteredEventServers");
            if (dataString != null)
            {
                List<ControllerServerInfo> servers = JsonSerializer.Deserialize<List<ControllerServerInfo>>(dataString);
                if (servers != null)
                {
                    foreach (var server in servers)
                    {
                        string commsCacheKey = ServiceDistnHelper.GetEventServerQueue(server.ServerId);
                        string cachedTime = await _distributedCache.GetStringAsync(commsCacheKey);

                        bool idle = (cachedTime == null);
                        if (!idle)
                        {
                            long startTicks = Convert.ToInt64(cachedTime);
                            // Also in milliseconds, measured against the same interval and
                            // multiplier as the comms servers.
                            long ageInSeconds = (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond;

                            idle = ageInSeconds > ((long)_checkServiceInterval * _checkServiceIntervalMultiplier);
                            _logger.LogDebug($"Event server status cached age {ageInSeconds}ms");
                        }

                        if (idle)
                        {
                            _logger.LogWarning($"Detected event server {server.ServerId} offline");
                        }
                        else
                        {
                            _logger.LogInformation($"Detected event server {server.ServerId} online");

                        }

                        if (serverId == server.ServerId)
                        {
                            return idle;
                        }
                    }


                }
            }


            // An unregistered or unknown event server is reported as offline, which sets the flag
            // that GetEventSvrStatus replies with.
            return true;
        }


    }
}
