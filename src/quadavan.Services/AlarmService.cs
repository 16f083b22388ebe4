/*
 * Keeps an in-memory map of active alarms keyed by alarm uid, each backed by an alarm handler, and
 * answers queued requests to create or update, acknowledge, delete or look up the incident of an
 * alarm. At startup RunAsync reads the license, seeds the incident counter from the history log
 * and rebuilds the map from alarm headers joined with their transactions. A one-shot license timer
 * re-checks every 30 seconds and reloads the map when the license turns on; create or update
 * requests are ignored while unlicensed. Each alarm's incident is also mirrored into the shared
 * cache, and reset to 0 when the alarm leaves the map. Change notifications go out at once when
 * more than two seconds have passed since the last direct send; otherwise the tenant and header
 * flag are saved and a one-shot timer sends them later.
 */
using RabbitMQ.Client.Events;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using Microsoft.EntityFrameworkCore;
using System.Text;
using quadavan.Services.AlarmObjects;
using System.Collections.Concurrent;

namespace quadavan.Services
{
    public class AlarmService : UmsService, IAlarmService, ILordaVoService
    {
        /// <summary>
        /// Highest incident number handed out so far; seeded in RunAsync from the history log and
        /// pre-incremented for each newly created alarm.
        /// </summary>
        private int _lastIncident = 0;
        private readonly ILogger<AlarmService> _logger;
        /// <summary>
        /// One-shot timer that flushes a deferred change notification; it is only re-armed by
        /// NotifyAlarmChangedAsync.
        /// </summary>
        private readonly System.Threading.Timer _notificationTimer;
        /// <summary>
        /// One-shot license poll timer; re-armed at the end of each OnIdleTimer run and by
        /// RunAsync, so polls never overlap.
        /// </summary>
        private readonly System.Threading.Timer _checkLicenseTimer;
        private const int CheckInterval = 30000;
        /// <summary>
        /// Same two seconds as NotificationInternalTicks, but in milliseconds for the timer API.
        /// </summary>
        private const long NotificationInterval = 2000;
        public const long NotificationInternalTicks = 20000000; // 2 seconds (2 * 10,000,000 ticks)
        /// <summary>
        /// Cached license result; ProcessCreateOrUpdateAlarmRequest does nothing while this is
        /// false.
        /// </summary>
        private bool _currentLicenseStatus = false;
        /// <summary>
        /// Header-changed flag accumulated (OR-ed) across deferred notifications until the timer
        /// sends it.
        /// </summary>
        private bool _savedAlarmHeaderChanged = false;
        private bool _pendingNotification = false;
        /// <summary>
        /// Tenant for the deferred notification; each deferred call overwrites it, so the last
        /// caller's tenant is sent.
        /// </summary>
        int? _savedTenantId;
        /// <summary>
        /// Ticks of the last immediate notification; 0 until the first one is sent.
        /// </summary>
        private long _lastUpdateTime;
        private ConcurrentDictionary<string, IAlarmHandler> _alarmList = new ConcurrentDictionary<string, IAlarmHandler>();
        /// <summary>
        /// Shared cache of incident numbers per alarm uid, kept in step with _alarmList.
        /// </summary>
        private readonly ICachedManager _cachedManager = CachedManager.Instance;

        public AlarmService(ILogger<AlarmService> logger)
            : base("quadavan.AlarmServiceQueue", true, "alarm.request")
        {
            _logger = logger;
            // The license timer first fires after CheckInterval; the notification timer with due
            // time 0 fires once immediately and does nothing because nothing is pending yet.
            _checkLicenseTimer = new System.Threading.Timer(OnIdleTimer, null, CheckInterval, 0);
            _notificationTimer = new System.Threading.Timer(OnNotificationTimer, null, 0, 0);
        }

        /// <summary>
        /// Runs when the deferred-notification timer fires; sends the saved tenant and header flag
        /// only if a notification is still pending. It does not touch _lastUpdateTime, so the next
        /// immediate-send window is still measured from the last direct send.
        /// </summary>
        private async void OnNotificationTimer(object? state)
        {
            if (_pendingNotification)
            {
                await NotificationServiceClient.NotifyAlarmChangedAsync(new AlarmNotificationMsg()
                {
                    TenantId = _savedTenantId,
                    HeaderChanged = _savedAlarmHeaderChanged,
                });
                // Flags are cleared only after the send completes, so calls arriving meanwhile
                // still accumulate into the saved header flag.
                _savedAlarmHeaderChanged = false;
                _pendingNotification = false;
            }
        }

        /// <summary>
        /// Polls the license and acts only on a change: a switch to licensed reloads all alarms
        /// from the database, while a switch to unlicensed just flips the flag and leaves the map
        /// as it is.
        /// </summary>
        private async void OnIdleTimer(object? state)
        {
            var checkLicenseStatus = await IsLicensed();

            if (checkLicenseStatus != _currentLicenseStatus)
            {
                if (checkLicenseStatus == true)
                {
                    await LoadAlarmsFromDatabase();
                }
                _currentLicenseStatus = checkLicenseStatus;
            }
            _checkLicenseTimer.Change(CheckInterval, 0);
        }

        /// <summary>
        /// Licensed when the edition value is above 0; otherwise when an Alarms module exists whose
        /// Value parses as a positive integer. For example, edition 0 with module Value "3" gives
        /// true, Value "0" or "abc" gives false, and a null license gives false.
        /// </summary>
        private async Task<bool> IsLicensed()
        {
            var license = await ServiceDistributionClient.GetLordaVoLicense();
            var licensed = false;
            if (license != null)
            {
                licensed = (int)license.Edition > 0;
                if (!licensed && license.Modules is not null)
                {
                    var x = license.Modules.FirstOrDefault(x => x.ModuleType == ModuleType.Alarms);
                    if (x != null && int.TryParse(x.Value, out var y))
                    {
                        licensed = y > 0;
                    }
                }
            }
            return licensed;
        }

        public override async Task RunAsync()
        {
            // do all the post startup house keeping here (after the service has started)
            _currentLicenseStatus = await IsLicensed();
            using (var dbContext = quadavanServiceDbContext.CreateDbContext())
            {
                // Takes the highest positive incident in the history log, or 1 when there is none;
                // with incidents 0, 5 and 12 the counter becomes 12, so the next new alarm gets
                // 13.
                var lastIncident = dbContext.HistoryLogs.OrderBy(x => x.Incident).LastOrDefault(x => x.Incident > 0);
                _lastIncident = lastIncident?.Incident ?? 1;
                // The open context is handed over so the load reuses it; LoadAlarmsFromDatabase
                // disposes whatever context it uses.
                await LoadAlarmsFromDatabase(dbContext);
            }
            _checkLicenseTimer.Change(CheckInterval, 0);
        }

        /// <summary>
        /// Rebuilds the alarm map from scratch: clears it, reads each header joined with its
        /// matching transaction, creates a handler for the first row per uid, sets each handler's
        /// last transaction index, then sends one notification for the first tenant seen. Creates
        /// its own context when none is passed and disposes the context either way.
        /// </summary>
        private async Task LoadAlarmsFromDatabase(quadavanDbContext? dbContext = null)
        {
            _alarmList.Clear();
            int? savedTenantId = null;
            using (dbContext = dbContext ?? quadavanServiceDbContext.CreateDbContext())
            {
                var allAlarms = dbContext.AlarmHeaders;
                var allTrans = dbContext.AlarmTransactions;
                // The join matches on both header id and alarm index, so only the transaction for
                // the header's current index is read, and a header with no such transaction is
                // skipped.
                var joined = from alarm in allAlarms
                             join trans in allTrans
                             on new { Id = alarm.Id, AlarmIndex = alarm.AlarmIndex }
                             equals new { Id = trans.AlarmHeaderId, AlarmIndex = trans.AlarmIndex }
                             orderby trans.Priority
                             select new AlarmInfo()
                             {
                                 Id = alarm.Id,
                                 EventCode = trans.EventCode,
                                 AlarmDescription = trans.AlarmDescription,
                                 AlarmUid = alarm.AlarmUid,
                                 Priority = trans.Priority,
                                 TenantId = alarm.TenantId,
                                 RegionId = alarm.RegionId,
                                 SiteId = alarm.SiteId,
                                 AlarmState = alarm.AlarmState,
                                 CreationTime = alarm.CreationTime,
                                 Incident = alarm.Incident,
                                 Index = alarm.AlarmIndex,
                                 AlarmData = alarm.AlarmData,
                                 ResetEvents = new List<EventCode>(),
                             };

                // Rows come in ascending priority, so when a uid appears more than once only its
                // lowest-priority-value row builds the handler.
                foreach (var p in joined.ToList())
                {
                    // Keeps the first non-null tenant id in priority order; it is used for the
                    // single notification at the end.
                    savedTenantId = savedTenantId ?? p.TenantId;
                    if (!_alarmList.ContainsKey(p.AlarmUid!))
                    {
                        // convert p.AlarmData to resetAlarmData
                        if (p.AlarmData != null) // we use AlarmData to store ResetAlarmData in JSON format
                        {
                            // there is one inconsistent use of AlarmData in some demo files - AlarmData = json representation of List<EventCode>
                            if (p.AlarmData.ElementAt(0) == '[')
                            {
                                // A leading '[' means AlarmData is a plain list of event codes:
                                // the two alarm-exist codes become ActionEvents and all other
                                // codes become the reset events of one entry built from this row.
                                // For example [EvtUnacknowledgedAlarmExist, A, B] gives
                                // ActionEvents [EvtUnacknowledgedAlarmExist] and ResetEvents [A,
                                // B].
                                var eventCodes = JsonSerializer.Deserialize<List<EventCode>>(p.AlarmData);
                                p.ResetAlarmData = new ResetAlarmData()
                                {
                                    ActionEvents = eventCodes!.FindAll(x => x == EventCode.EvtUnacknowledgedAlarmExist || x == EventCode.EvtAckAlarmExist),
                                    ResetEventList = new List<ResetEventData>()
                                };
                                p.ResetAlarmData.ResetEventList.Add(new ResetEventData()
                                {
                                    Index = p.Index,
                                    EventCode = p.EventCode,
                                    Priority = p.Priority,
                                    ResetEvents = eventCodes!.FindAll(x => x != EventCode.EvtUnacknowledgedAlarmExist && x != EventCode.EvtAckAlarmExist),
                                });
                            }
                            else
                            {
                                // Any other AlarmData is read as a full ResetAlarmData object.
                                p.ResetAlarmData = JsonSerializer.Deserialize<ResetAlarmData>(p.AlarmData);
                            }
                        }

                        // The handler is built from the loaded row without a new incident, and
                        // AlarmHeaderId is set afterwards so the transaction lookup below can use
                        // it.
                        _alarmList[p.AlarmUid!] = GetAlarmHandler(p);
                        _alarmList[p.AlarmUid!].AlarmHeaderId = p.Id;
                        _cachedManager.SetAlarmIncident(p.AlarmUid!, _alarmList[p.AlarmUid!].Incident);
                    }
                }

                // now find the last transaction indexes to make sure the _alarmList is updated
                foreach (var x in _alarmList)
                {
                    // Each handler is told the highest transaction index stored for its header,
                    // which can differ from the index of the joined row.
                    var lastTransactionIndex = await GetLastTransactionIndex(dbContext, x.Value.AlarmHeaderId);
                    x.Value.SetLastTransactionIndex(lastTransactionIndex);
                }

                // now notify if we have any alarms
                if (savedTenantId != null)
                {
                    // Sent with header-changed false; skipped when no row had a tenant, which
                    // includes an empty table.
                    await NotifyAlarmChangedAsync(savedTenantId, false);
                }
            }
        }

        /// <summary>
        /// Returns the highest AlarmIndex among the header's transactions, or 0 when the header has
        /// none.
        /// </summary>
        private async Task<int> GetLastTransactionIndex(quadavanDbContext dbContext, int id)
        {
            var transactionIndex = await (from trans in dbContext.AlarmTransactions
                                          where trans.AlarmHeaderId == id
                                          orderby trans.AlarmIndex descending
                                          select trans.AlarmIndex).FirstOrDefaultAsync();
            return transactionIndex;
        }

        /// <summary>
        /// Reads the message envelope only to learn its type, then lets the matching handler
        /// deserialize the body again into its specific message type. A valid message gets two
        /// replies: the branch result, then the serialized header with ReturnError set. When a
        /// handler throws, the branch reply is skipped and only the header reply is sent, carrying
        /// ExceptionError.
        /// </summary>
        protected override async Task OnMessageReceived(Object? sender, BasicDeliverEventArgs ea)
        {
            var erc = ErrorCode.NoError;
            var en = Encoding.UTF8;

            IpcMsg<Object>? msg = JsonSerializer.Deserialize<IpcMsg<object>>(en.GetString(ea.Body.ToArray()));
            try
            {
                if (msg != null)
                {
                    var type = (IpcMsgType)msg.Header.MessageType;
                    _logger.LogInformation($"{this} Received {type}");
                    switch (type)
                    {
                        case IpcMsgType.CreateOrUpdateAlarm:
                            await ProcessCreateOrUpdateAlarmRequest(ea.Body.ToArray());
                            // The reply is the current counter value, which equals this request's
                            // incident only when the request created a new alarm.
                            _rmq.ReplyToClient(ea, $"{_lastIncident}");
                            break;

                        case IpcMsgType.GetAlarmIncident:
                            // Replies 0 when the uid is not in the map or the body cannot be read.
                            var incident = await ProcessGetAlarmIncidentRequest(ea.Body.ToArray());
                            _rmq.ReplyToClient(ea, $"{incident}");
                            break;

                        case IpcMsgType.DeleteAlarm:
                            await ProcessDeleteAlarmRequest(ea.Body.ToArray());
                            _rmq.ReplyToClient(ea, "Success");
                            break;

                        case IpcMsgType.AcknowledgeAlarm:
                            await ProcessAckAlarmRequest(ea.Body.ToArray());
                            _rmq.ReplyToClient(ea, "Success");
                            break;

                        default:
                            _rmq.ReplyToClient(ea, "Success");
                            break;
                    }
                }
                else
                {
                    // A body that deserializes to null gets an empty reply and no header reply.
                    _rmq.ReplyToClient(ea, String.Empty);
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"{this} {e.Source} msgType {msg?.Header.MessageType}: {e.Message}");
                erc = ErrorCode.ExceptionError;
            }
            finally
            {
                if (msg is not null)
                {
                    msg.Header.ReturnError = (int)erc;
                    _rmq.ReplyToClient(ea, JsonSerializer.Serialize(msg.Header));
                }
                _logger.LogInformation($"{this} OnMessageReceived acked tag: {ea.DeliveryTag}");
            }
        }

        /// <summary>
        /// Acknowledges a known alarm through its handler; a true result means the alarm is
        /// finished, so it leaves the map and its cached incident is reset. Returns the incident,
        /// or -1 when the uid is unknown or the body cannot be read. No change notification is sent
        /// from here.
        /// </summary>
        private async Task<int> ProcessAckAlarmRequest(byte[] info)
        {
            try
            {
                var request = JsonSerializer.Deserialize<IpcMsg<AcknowledgeAlarmMsg>>(Encoding.UTF8.GetString(info))!;
                var acknowledgeAlarmInfo = request.Body;
                _logger.LogInformation($"{this} Processing ProcessAckAlarmRequest {acknowledgeAlarmInfo}");
                if (_alarmList.ContainsKey(acknowledgeAlarmInfo.AlarmUid!))
                {
                    var tenantId = _alarmList[acknowledgeAlarmInfo.AlarmUid!].TenantId;
                    var incident = _alarmList[acknowledgeAlarmInfo.AlarmUid!].Incident;
                    if (await _alarmList[acknowledgeAlarmInfo.AlarmUid!].AcknowledgeAsync())
                    {
                        // remove the alarm from the list
                        RemoveAlarmFromList(acknowledgeAlarmInfo.AlarmUid!);
                    }
                    return incident;
                }
            }
            catch (JsonException)
            {
                var s = Encoding.UTF8.GetString(info);
                _logger.LogWarning($"{this} Failed to deserialise {s}");
            }
            return -1;
        }

        /// <summary>
        /// Removes the handler and zeroes its cached incident, then returns the removed incident.
        /// The removed handler is dereferenced, so callers check the uid is present first.
        /// </summary>
        private int RemoveAlarmFromList(string alarmUid)
        {
            _alarmList.Remove(alarmUid, out var alarm);
            _cachedManager.SetAlarmIncident(alarmUid, 0);
            return alarm.Incident;
        }

        /// <summary>
        /// An AlarmBank uid means delete every alarm of the tenant encoded in the uid; any other
        /// known uid deletes just that alarm. Returns 0 for a bank delete, the removed incident for
        /// a single delete, and -1 when the uid is unknown or the body cannot be read.
        /// </summary>
        private async Task<int> ProcessDeleteAlarmRequest(byte[] info)
        {
            var incident = -1;
            try
            {
                var request = JsonSerializer.Deserialize<IpcMsg<string>>(Encoding.UTF8.GetString(info))!;
                var alarmUid = request.Body;
                _logger.LogInformation($"{this} Processing ProcessDeleteAlarmRequest {alarmUid}");
                if (UidHelper.GetDeviceType(alarmUid) == DeviceType.AlarmBank)
                {
                    var tenantId = UidHelper.GetControllerId(alarmUid);

                    await ProcessDeleteAllAlarms(tenantId);
                    incident = 0;

                    await NotifyAlarmChangedAsync(tenantId, false);
                }
                else if (_alarmList.ContainsKey(alarmUid))
                {
                    await (_alarmList[alarmUid].DeleteAsync());
                    // The tenant is read before removal because the handler is dropped from the
                    // map after that.
                    var tenantId = _alarmList[alarmUid].TenantId;
                    incident = RemoveAlarmFromList(alarmUid);
                    await NotifyAlarmChangedAsync(tenantId, false);
                }
            }
            catch (JsonException)
            {
                var s = Encoding.UTF8.GetString(info);
                _logger.LogWarning($"{this} Failed to deserialise {s}");
            }
            return incident;
        }

        /// <summary>
        /// Deletes the tenant's alarm headers with parameterized raw SQL and then empties the whole
        /// in-memory map, not only that tenant's entries. The cache is zeroed only for the tenant's
        /// bank uid built with index 0, not for each removed alarm uid.
        /// </summary>
        private async Task ProcessDeleteAllAlarms(int tenantId)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var sql = "delete from UmsAlarmHeader where TenantId = @TenantId";
                await db.Database.ExecuteSqlRawAsync(sql, new Microsoft.Data.SqlClient.SqlParameter("@TenantId", tenantId));
                await db.SaveChangesAsync();
                _alarmList.Clear();

                var alarmUid = UidHelper.BuildDeviceUid(DeviceType.AlarmBank, 0, tenantId);
                _cachedManager.SetAlarmIncident(alarmUid, 0);
            }
        }

        /// <summary>
        /// Looks up the incident without awaiting anything, so it returns an already completed
        /// task; the result is 0 when the uid is unknown.
        /// </summary>
        private Task<int> ProcessGetAlarmIncidentRequest(byte[] info)
        {
            var incident = 0;
            try
            {
                var request = JsonSerializer.Deserialize<IpcMsg<string>>(Encoding.UTF8.GetString(info))!;
                var alarmUid = request.Body;
                _logger.LogInformation($"{this} Processing ProcessGetAlarmIncidentRequest {alarmUid}");
                if (_alarmList.ContainsKey(alarmUid))
                {
                    incident = _alarmList[alarmUid].Incident;
                }
            }
            catch (JsonException)
            {
                var s = Encoding.UTF8.GetString(info);
                _logger.LogWarning($"{this} Failed to deserialise {s}");
            }
            return Task.FromResult(incident);
        }

        private IAlarmHandler GetAlarmHandler(AlarmInfoMsg alarmInfoMsg, int newIncident = 0)
        {
            var devType = UidHelper.GetDeviceType(alarmInfoMsg.AlarmUid!);
            // A positive newIncident picks the factory overload that assigns that incident to a
            // new alarm; otherwise the handler takes its state from the message, as for alarms
            // loaded from the database.
            var alarm = newIncident > 0 ? AlarmFactory.Instance.GetAlarmHandler(devType, alarmInfoMsg, newIncident) : AlarmFactory.Instance.GetAlarmHandler(devType, alarmInfoMsg);
            // Falls back to AlarmBase when the factory has no handler for the device type.
            alarm = alarm ?? (newIncident > 0 ? new AlarmBase(alarmInfoMsg, newIncident) : new AlarmBase(alarmInfoMsg)); // default creation
            return alarm;
        }

        /// <summary>
        /// For a known uid the handler applies the update, and a true result ends the alarm and
        /// removes it. For an unknown uid a new alarm is created only when AlarmEvent is set;
        /// otherwise the cache entry is zeroed and 0 is returned without a notification. Returns 0
        /// when unlicensed or the body cannot be read.
        /// </summary>
        private async Task<int> ProcessCreateOrUpdateAlarmRequest(byte[] info)
        {
            var incident = 0;
            if (_currentLicenseStatus)
            {
                try
                {
                    var request = JsonSerializer.Deserialize<IpcMsg<AlarmInfoMsg>>(Encoding.UTF8.GetString(info))!;
                    var requestInfoMsg = request.Body;
                    _logger.LogInformation($"{this} Processing ProcessCreateOrUpdateAlarmRequest {requestInfoMsg}");
                    var alarmHeaderChanged = false;
                    int? tenantId;
                    if (_alarmList.ContainsKey(requestInfoMsg.AlarmUid!))
                    {
                        var alarmIndex = _alarmList[requestInfoMsg.AlarmUid!].AlarmIndex;
                        tenantId = _alarmList[requestInfoMsg.AlarmUid!].TenantId;
                        if (await _alarmList[requestInfoMsg.AlarmUid!].UpdateAlarmAsync(requestInfoMsg))
                        {
                            // remove the alarm from the list
                            incident = RemoveAlarmFromList(requestInfoMsg.AlarmUid!);
                        }
                        else
                        {
                            incident = _alarmList[requestInfoMsg.AlarmUid!].Incident;
                            // The header counts as changed when the update moved the alarm to
                            // another index, for example from 2 to 3.
                            alarmHeaderChanged = alarmIndex != _alarmList[requestInfoMsg.AlarmUid!].AlarmIndex;
                        }
                    }
                    else if (requestInfoMsg.AlarmEvent)
                    {
                        // Pre-increment: with the counter at 12 the new alarm gets incident 13 and
                        // the counter stays at 13.
                        incident = ++_lastIncident;
                        _alarmList[requestInfoMsg.AlarmUid!] = GetAlarmHandler(requestInfoMsg, incident);
                        tenantId = _alarmList[requestInfoMsg.AlarmUid!].TenantId;
                        _cachedManager.SetAlarmIncident(requestInfoMsg.AlarmUid!, incident);
                    }
                    else
                    {
                        _cachedManager.SetAlarmIncident(requestInfoMsg.AlarmUid!, 0);
                        return 0; // nothing to do because request to clear alarm but no matching header
                    }

                    await NotifyAlarmChangedAsync(tenantId, alarmHeaderChanged);
                }
                catch (JsonException)
                {
                    var s = Encoding.UTF8.GetString(info);
                    _logger.LogWarning($"{this} Failed to deserialise {s}");
                }
            }
            return incident;
        }

        /// <summary>
        /// Throttles change notifications. With the last direct send at time T, a call at T+1s
        /// saves its tenant, ORs in its header flag and arms the timer, which sends at T+3s. Later
        /// calls before then only update the saved values. A call after T+2s sends at once,
        /// including any saved header flag, and clears the pending mark, so the armed timer then
        /// sends nothing.
        /// </summary>
        private async Task NotifyAlarmChangedAsync(int? tenantId, bool alarmHeaderChanged)
        {
            var tickNow = System.DateTime.Now.Ticks;
            if (tickNow > _lastUpdateTime + NotificationInternalTicks)
            {
                await NotificationServiceClient.NotifyAlarmChangedAsync(new AlarmNotificationMsg()
                {
                    TenantId = tenantId,
                    HeaderChanged = (alarmHeaderChanged || _savedAlarmHeaderChanged),
                });
                _lastUpdateTime = tickNow;
                _pendingNotification = false;
            }
            else
            {
                if (_lastUpdateTime == 0)
                {
                    _lastUpdateTime = tickNow;
                }

                // Each deferred call overwrites the saved tenant, so only the latest tenant is
                // sent.
                _savedTenantId = tenantId;
                _savedAlarmHeaderChanged = (alarmHeaderChanged || _savedAlarmHeaderChanged);
                // The timer is armed only for the first deferred call of a batch, so later calls
                // do not push the send further out.
                if (!_pendingNotification)
                {
                    _notificationTimer.Change(NotificationInterval, 0);
                    _pendingNotification = true;
                }
            }
        }
    }
}
