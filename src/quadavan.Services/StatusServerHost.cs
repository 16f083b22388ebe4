/*
 * Runs as a singleton service that takes IPC messages from a message queue and turns them into
 * push notifications, toast messages, operator emails or a history purge, answering every parsed
 * message through _rmq. A one-shot timer, re-armed after each run, reads heartbeat timestamps from
 * the distributed cache for the panel comms server and the event server with id 1. When either
 * server's offline state changes, the service either marks controller statuses offline in the
 * database or asks the panel service to bring them back online, then sends a license-changed
 * notification. The two offline flags are written by the timer and read by the message handler
 * when another service asks for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.BackgroundJobs;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Localization.Sources;
using Abp.Notifications;
using Abp.ObjectMapping;
using Abp.RealTime;
using Abp.Runtime.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using quadavan.Notifications;
using quadavan.ExternalController;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization.Users;
using quadavan.Service;

namespace quadavan
{
    /// <summary>
    /// The base class is constructed with the service name, a true flag and the
    /// "notification.request" name, and it supplies the message callback and the _rmq reply channel
    /// used below.
    /// </summary>
    public class StatusServerHost : UmsServiceBase, ISingletonDependency
    {
        /// <summary>
        /// Built in the constructor from the notifier and logger, not injected.
        /// </summary>
        IStatusNotificationManager _statusNotificationManager;
        /// <summary>
        /// One-shot timer: its period is Timeout.Infinite, and each run re-arms it when its task
        /// finishes, so checks never overlap.
        /// </summary>
        readonly Timer _checkServerTimer;
        private readonly ILordavoAppNotifier _appNotifier;
        private readonly IOnlineClientManager _onlineClientManager;
        private readonly IDistributedCache _distributedCache;
        private readonly Microsoft.Extensions.Logging.ILogger<Services.ServiceDistribution> _logger;
        /// <summary>
        /// Keep-alive interval in milliseconds; it sets both the timer delay and, times the
        /// multiplier, the allowed heartbeat age.
        /// </summary>
        private int _checkServiceInterval = 60000;
        /// <summary>
        /// With the defaults, a heartbeat older than 60000 × 3 = 180000 ms counts as offline.
        /// </summary>
        private int _checkServiceIntervalMultiplier = 3;
        private readonly HistoryPurgeManager _historyPurgeManager;
        /// <summary>
        /// Last known states; both start false (online), so if a server is down at the first tick,
        /// that tick is treated as a change.
        /// </summary>
        bool _panelServiceOffline = false;
        bool _eventServiceOffline = false;
        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<Device> _deviceRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        public UserManager UserManager { get; set; }
        private readonly ILordavoUserEmailer _userEmailer;
        protected IServicePermissionManager _servicePermissionManager;
        protected IWmsRegionsAppService _wmsRegionsAppService;
        public StatusServerHost(IRepository<DeviceStatus> deviceStatusRepository,
            IRepository<Device> deviceRepository,
            IUnitOfWorkManager unitOfWorkManager,
            ILordavoAppNotifier appNotifier,
            IOnlineClientManager onlineClientManager,
            IDistributedCache distributedCache,
            Microsoft.Extensions.Logging.ILogger<Services.ServiceDistribution> logger,
            ILordavoUserEmailer userEmailer,
            IServicePermissionManager servicePermissionManager,
            IWmsRegionsAppService wmsRegionsAppService,
            IServiceResourceManager serviceResourceManager,
            HistoryPurgeManager historyPurgeManager)
          : base("quadavan.NotificationService", true, "notification.request")
        {
            _appNotifier = appNotifier;
            _onlineClientManager = onlineClientManager;
            _distributedCache = distributedCache;
            _logger = logger;
            _statusNotificationManager = new StatusNotificationManager(appNotifier, logger);
            _deviceStatusRepository = deviceStatusRepository;
            _deviceRepository = deviceRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _servicePermissionManager = servicePermissionManager;
            _wmsRegionsAppService = wmsRegionsAppService;
            _historyPurgeManager = historyPurgeManager;

            _userEmailer = userEmailer;
            // Settings values of zero or less keep the defaults; for example,
            // KeepAliveIntervalInSec = 30 gives a 30000 ms interval.
            ServiceSettings ss = serviceResourceManager.GetServiceSettings();
            if( ss != null )
            {
              if( ss.CommServAliveCheckMultiplier > 0 )
              {
                _checkServiceIntervalMultiplier = ss.CommServAliveCheckMultiplier;
              }
              if( ss.KeepAliveIntervalInSec> 0 )
              {
                _checkServiceInterval = ss.KeepAliveIntervalInSec*1000;
              }
            }
            _logger.LogDebug($"Server keep alive interval set to {_checkServiceInterval/1000}s");
            _logger.LogDebug($"Commservice check multiplier set to {_checkServiceIntervalMultiplier}");

            // First check fires one interval after construction, with no repeat until
            // OnTimerActivated re-arms it.
            _checkServerTimer = new Timer(OnTimerActivated, null, _checkServiceInterval, Timeout.Infinite);
        }

        /// <summary>
        /// Hands the check to the thread pool, so the timer callback returns at once.
        /// </summary>
        private void OnTimerActivated(object state)
        {
            Task.Run(async () =>
            {
                try
                {
                    // Only server id 1 is checked for both services.
                    bool panelServiceOffline = await CheckCommsServiceAsync(1);
                    bool eventServiceOffline = await CheckEventServiceAsync(1);

                    bool isSendLicenseCount = false;
                    // Acts only when the state changes, not on every tick.
                    if ( _panelServiceOffline != panelServiceOffline )
                    {
                        if( panelServiceOffline)
                        {
                            SetControllerStatusToOffline();
                        }
                        else
                        {
                            await PanelCommsServiceClient.SetControllersOnlineStateAsync(ServiceDistnHelper.GetPanelServerQueue(1), 1);
                        }
                        // The flag is updated only after the action succeeds; if the action
                        // throws, the flag stays the same and the next tick tries the transition
                        // again.
                        _panelServiceOffline = panelServiceOffline;
                        isSendLicenseCount = true;
                    }

                    // A change in the event server state only triggers the license notification
                    // and has no effect on controller statuses.
                    if( _eventServiceOffline != eventServiceOffline)
                    {
                        _eventServiceOffline = eventServiceOffline;
                        isSendLicenseCount = true;
                    }
                    if( isSendLicenseCount )
                    {
                        await NotificationServiceClient.NotifyLicenseChangedAsync(1);

                    }
                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, so the timer is still re-armed in
                    // finally.
                    _logger.LogWarning($"{this} OnTimerActivated: {e.Message}");
                }
                finally
                {
                    _checkServerTimer.Change(_checkServiceInterval, Timeout.Infinite);
                }
            });
        }

        /// <summary>
        /// Deserializes the body once as IpcMsg&lt;object&gt; only to read the header type, then
        /// again into the concrete message type for each case. A null message gets no reply. Every
        /// other message gets a reply, even one with an unknown type, and the reply is empty except
        /// for the two offline queries.
        /// </summary>
        protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
        {
            IpcMsg<object> message = JsonSerializer.Deserialize<IpcMsg<object>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
            if( message != null )
            {
                IpcMsgType requestType = (IpcMsgType) message.Header.MessageType;
                string result = string.Empty;
                switch (requestType)
                {
                    case IpcMsgType.NotificationMsg:
                        IpcMsg<NotificationMsg> msg = JsonSerializer.Deserialize<IpcMsg<NotificationMsg>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                        await _statusNotificationManager.SendPushNotificationAsync(msg?.Body);
                        break;

                    case IpcMsgType.StatusInfoMsg:
                        IpcMsg<StatusInfoMsg> statusInfoMsg = JsonSerializer.Deserialize<IpcMsg<StatusInfoMsg>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                        // A missing body is skipped and no device uid is forwarded.
                        if( statusInfoMsg?.Body != null )
                        {
                            await _statusNotificationManager.NotifyStatusChangedAsync(statusInfoMsg.Body.DeviceUid);
                        }
                        break;

                    case IpcMsgType.RegisterNotificationMsg:
                        IpcMsg<RegisterNotificationMsg> regMsg = JsonSerializer.Deserialize<IpcMsg<RegisterNotificationMsg>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                        if( regMsg?.Body != null )
                        {
                            // Registers the user's device uids for status-change notifications at
                            // the given interval.
                            _statusNotificationManager.RegisterStatusChangedForNotification(regMsg.Body.TenantId, regMsg.Body.UserId, regMsg.Body.DeviceUids, regMsg.Body.NotifyInterval);
                        }
                        break;

                    case IpcMsgType.ReportNotificationMsg:
                        IpcMsg<ReportNotificationMsg> reportMsg = JsonSerializer.Deserialize<IpcMsg<ReportNotificationMsg>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                        await _statusNotificationManager.SendReportCompleteNotificationAsync(reportMsg?.Body);
                        break;
                    // Alarm Status Change
                    case IpcMsgType.AlarmChangedNotificationMsg:
                        await ProcessAlarmChangedNotification(ea.Body.ToArray());
                        break;

                    case IpcMsgType.LicenseChangedNotificationMsg:
                        await ProcessLicenseChangedNotification(ea.Body.ToArray());
                        break;

                    case IpcMsgType.DiskAlmostFullNotificationMsg:
                        await ProcessDiskFullNotification(ea.Body.ToArray());
                        break;

                    case IpcMsgType.IsPanelCommsServerOfflineMsg:
                        // bool.ToString replies "True" or "False", reflecting the state seen at
                        // the last timer check.
                        result = _panelServiceOffline.ToString();
                        break;

                    case IpcMsgType.IsEventCommsServerOfflineMsg:
                        result = _eventServiceOffline.ToString();
                        break;

                    case IpcMsgType.ToastMessageNotification:
                        await ProcessToastMessageNotification(ea.Body.ToArray());
                        break;

                    case IpcMsgType.EmailOnEventNotification:
                        await ProcessEmailNotification(ea.Body.ToArray());
                        break;

                    case IpcMsgType.HistoryRetentionChangeNotification:
                        await ProcessHistoryRetentionChangeNotification(ea.Body.ToArray());
                        break;
                }
                // Sent only after the handler above has finished, so the caller's reply also means
                // processing is complete.
                await _rmq.ReplyToClient(ea, result);
            }
        }

        /// <summary>
        /// A retention change triggers a purge run through the history purge manager.
        /// </summary>
        private async Task ProcessHistoryRetentionChangeNotification(byte[] msg)
        {
          int? retDays = JsonSerializer.Deserialize<IpcMsg<int>>(Encoding.UTF8.GetString(msg))?.Body;

          await _historyPurgeManager.OnPurge();
        }

        /// <summary>
        /// An empty payload is ignored. The resource text message is serialized to JSON and sent as
        /// an Info notification to the single tenant and user named in the body.
        /// </summary>
        private async Task ProcessToastMessageNotification(byte[] msg)
        {
            string jsonMsg = Encoding.UTF8.GetString(msg);
            if( !string.IsNullOrEmpty(jsonMsg))
            {
                IpcMsg<ToastNotificationMsg> toastMsg = JsonSerializer.Deserialize<IpcMsg<ToastNotificationMsg>>(jsonMsg);
                var body = toastMsg?.Body;
                if( body != null)
                {
                    await _appNotifier.SendNotificationAsync(new Abp.UserIdentifier(body.TenantId, body.UserId),
                        "App.ToastMessage", JsonSerializer.Serialize(body.ResourceTextMessage), NotificationSeverity.Info);

                }
            }
        }

        /// <summary>
        /// For each operator with EmailOnEvent set, loads the user, checks region permission for
        /// the event's region, and sends one email. The email's first text joins the occurred time
        /// and description, and the second is ExtraInfo or an empty string.
        /// </summary>
        private async Task ProcessEmailNotification(byte[] msg)
        {
            IpcMsg<EmailOnEventMsg> emailMsg = JsonSerializer.Deserialize<IpcMsg<EmailOnEventMsg>>(Encoding.UTF8.GetString(msg));
            // Opens a database context of its own and disposes it when this call ends.
            using( quadavanDbContext db = quadavanServiceDbContext.CreateDbContext())
            {
                var operators = db.Operators.Where(x => x.EmailOnEvent == true);
                foreach ( var op in operators)
                {
                    var user = await UserManager.GetUserByIdAsync(op.UserId);
                    int? regionId = emailMsg?.Body.RegionId;
                    if ( await CheckAllowedRegionPermission(regionId, op.UserId))
                    {
                        await _userEmailer.SendEmailOnEvent(user, $"{emailMsg?.Body.OccurredTime}, {emailMsg?.Body.EventDescription}",
                                                                  $"{emailMsg?.Body.ExtraInfo ?? ""}");
                    }
                }
            }
        }

        /// <summary>
        /// Runs in a new transactional unit of work (RequiresNew, 120 s timeout), separate from any
        /// unit of work the caller has. It returns true when permission info exists and the user
        /// has full access, the entity has no region, or the region is in the user's list. For
        /// example, with RegionIds {2, 5}: region 5 gives true, region 7 gives false unless
        /// FullAccess is set, and null gives true.
        /// </summary>
        protected async Task<bool> CheckAllowedRegionPermission(int? entityRegionId,long userId)
        {
            var options = new UnitOfWorkOptions
            {
                IsTransactional = true,
                Scope = System.Transactions.TransactionScopeOption.RequiresNew,
                Timeout = TimeSpan.FromSeconds(120)
            };
            using (var unitOfWork = _unitOfWorkManager.Begin(options))
            {
                UserPermissionInfo permissionInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(userId);

                if (permissionInfo != null &&
                    (permissionInfo.FullAccess || entityRegionId == null || permissionInfo.RegionIds.Contains(entityRegionId.Value)))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Collects distinct user ids of online clients whose tenant matches. A null tenantId
        /// matches clients whose TenantId is also null, and clients with no user id are skipped.
        /// </summary>
        private async Task<List<long>> GetAllActiveClients(int? tenantId)
        {
            List<long> results = new List<long>();
            IReadOnlyList<IOnlineClient> clients = await _onlineClientManager.GetAllClientsAsync();
            foreach (IOnlineClient c in clients)
            {
                if( c.TenantId == tenantId )
                {
                    if(c.UserId != null)
                    {
                        if( ! results.Contains(c.UserId.Value))
                        {
                            results.Add(c.UserId.Value);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Sends the serialized alarm body to every online user of the message's tenant.
        /// </summary>
        private async Task ProcessAlarmChangedNotification(byte[] msg)
        {
            IpcMsg<AlarmNotificationMsg> alarmMsg = JsonSerializer.Deserialize<IpcMsg<AlarmNotificationMsg>>(Encoding.UTF8.GetString(msg));
            int? tenantId = alarmMsg?.Body.TenantId;
            var users = await GetAllActiveClients(tenantId);
            foreach (long user in users)
            {
                await _appNotifier.SendNotificationAsync(new Abp.UserIdentifier(tenantId, user),
                    "App.AlarmChangedMessage", JsonSerializer.Serialize(alarmMsg?.Body), NotificationSeverity.Info);
            }

        }

        /// <summary>
        /// The message body is the tenant id itself; that same value is serialized as the
        /// notification data sent to each online user of the tenant.
        /// </summary>
        private async Task ProcessLicenseChangedNotification(byte[] msg)
        {
          IpcMsg<int?> licenseChangedMsg = JsonSerializer.Deserialize<IpcMsg<int?>>(Encoding.UTF8.GetString(msg));
          int? tenantId = licenseChangedMsg?.Body;
          var users = await GetAllActiveClients(tenantId);
          foreach (long user in users)
          {
            await _appNotifier.SendNotificationAsync(new Abp.UserIdentifier(tenantId, user),
                "App.LicenseChangedMessage", JsonSerializer.Serialize(licenseChangedMsg?.Body), NotificationSeverity.Info);
          }
        }

        /// <summary>
        /// Deserializes the disk-space message and collects the online user ids for its tenant.
        /// </summary>
        private async Task ProcessDiskFullNotification(byte[] msg)
        {
            IpcMsg<DiskSpaceNotificationMsg> drpMsg = JsonSerializer.Deserialize<IpcMsg<DiskSpaceNotificationMsg>>(Encoding.UTF8.GetString(msg));
            var users = await GetAllActiveClients(drpMsg?.Body.TenantId);

            foreach (long user in users)
            {
            }
        }

        /// <summary>
        /// Rewrites controller statuses to Offline in one unit of work and commits at the end.
        /// </summary>
        private void SetControllerStatusToOffline()
        {
            using (var unitOfWork = _unitOfWorkManager.Begin())
            {
                // Controllers whose status is not already one of these offline-type codes (or
                // Disabled) are rewritten to the single Offline code; the others are untouched.
                var list = new List<int>
                {
                    (int)EventCode.Offline,
                    (int)EventCode.DeviceOffline,
                    (int)EventCode.DeviceNotPresent,
                    (int)EventCode.Disabled
                };
                var status = _deviceStatusRepository.GetAll();
                var devices = _deviceRepository.GetAll();


                // Joins statuses to devices on StatusUid = DeviceUid and keeps controller rows
                // whose code is not in the list; ToList runs the query once before the loop
                // changes the entities.
                foreach (var stat in status.Join(devices,
                    stat => stat.StatusUid,
                    dev => dev.DeviceUid,
                    (stat, dev) => new { stat, dev })
                    .Where(w => !list.Contains(w.stat.EventCode) && w.dev.Type == DeviceType.Controller).Select(s => s.stat).ToList())
                {
                    stat.EventCode = (int)EventCode.Offline;
                    // Rebuilt from the new code so the filter matches the Offline status.
                    stat.StatusFilter = UidHelper.BuildStatusFilter(DeviceType.Controller, (EventCode)stat.EventCode);
                    // Resource text is "E" followed by the numeric Offline code.
                    stat.ResourceText = $"E{(int)EventCode.Offline}";
                }

                // Commits the changes; an ABP unit of work that is disposed without Complete rolls
                // them back.
                unitOfWork.Complete();
            }
        }

        /// <summary>
        /// Reads the registered panel server list from the cache, then reads each server's
        /// heartbeat stored under its queue name. A missing heartbeat means offline, and so does
        /// one older than interval × multiplier; for example, with 60000 ms × 3, an age of 200000
        /// ms is offline and 100000 ms is online. Servers are logged up to the requested id. The
        /// method returns true (offline) when the list is missing or null or has no such id.
        /// </summary>
        public async Task<bool> CheckCommsServiceAsync(int serverId)
        {
            string jsonList = await _distributedCache.GetStringAsync("RegisteredPanelServers");
            if (jsonList != null)
            {
                var list = JsonSerializer.Deserialize<List<ControllerServerInfo>>(jsonList);
                if (list != null)
                {
                    foreach (ControllerServerInfo server in list)
                    {
                        string key = ServiceDistnHelper.GetPanelServerQueue(server.ServerId);
                        string strTime = await _distributedCache.GetStringAsync(key);
                        bool isOffline = strTime == null;
                        if (!isOffline)
                        {
                            // The cached value must be a tick count on the same clock as
                            // DateTime.Now; a non-numeric string throws, which the timer catches
                            // and logs.
                            long svrTime = Convert.ToInt64(strTime);
                            long timeTakenInTicks = (DateTime.Now.Ticks - svrTime);
                            long timeTakenMs = timeTakenInTicks / TimeSpan.TicksPerMillisecond;
                            // Both operands are cast to long before multiplying, so the limit
                            // cannot overflow int.
                            isOffline = (timeTakenMs) > ((long)_checkServiceInterval * (long)_checkServiceIntervalMultiplier);
                            _logger.LogDebug($"Comms server status cached age {timeTakenMs}ms");
                        }
                        if (isOffline)
                        {
                            _logger.LogWarning($"Detected comms server {server.ServerId} offline");
                        }
                        else
                        {
                            _logger.LogInformation($"Detected comms server {server.ServerId} online");
                        }
                        // Servers listed before the requested one are still checked and logged.
                        if (serverId == server.ServerId)
                            return isOffline;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same heartbeat test as CheckCommsServiceAsync, applied to the registered event server
        /// list and the event queue keys.
        /// </summary>
        public async Task<bool> CheckEventServiceAsync(int serverId)
        {
            string jsonList = await _distributedCache.GetStringAsync("RegisteredEventServers");
            if (jsonList != null)
            {
                var list = JsonSerializer.Deserialize<List<ControllerServerInfo>>(jsonList);
                if (list != null)
                {
                    foreach (ControllerServerInfo server in list)
                    {
                        string key = ServiceDistnHelper.GetEventServerQueue(server.ServerId);
                        string strTime = await _distributedCache.GetStringAsync(key);
                        bool isOffline = strTime == null;
                        if (!isOffline)
                        {
                            long svrTime = Convert.ToInt64(strTime);
                            long timeTakenInTicks = (DateTime.Now.Ticks - svrTime);
                            long timeTakenMs = timeTakenInTicks / TimeSpan.TicksPerMillisecond;
                            isOffline = (timeTakenMs) > ((long)_checkServiceInterval * (long)_checkServiceIntervalMultiplier);
                            _logger.LogDebug($"Event server status cached age {timeTakenMs}ms");
                        }
                        if (isOffline)
                        {
                            _logger.LogWarning($"Detected event server {server.ServerId} offline");
                        }
                        else
                        {
                            _logger.LogInformation($"Detected event server {server.ServerId} online");
                        }

                        if (serverId == server.ServerId)
                            return isOffline;
                    }
                }
            }
            return true;
        }
    }
}
