/*
 * Keeps one alarm header row per alarm, plus its transaction rows, in SQL Server, and decides when
 * the alarm is finished. The constructor that takes an incident inserts the header and a first
 * transaction through raw SQL. It uses a context held in static fields, which CheckDbConnection
 * replaces whenever it cannot connect; the other constructor only rebuilds the object from a
 * message. UpdateAlarmAsync appends a transaction for each later event, may move the current index
 * and priority, and then passes the same event to ResetEventAsync. ResetEventAsync strips that
 * event from the pending actions and reset lists, deletes the header once nothing is left, and
 * otherwise writes state, index and reset data back.
 */
using System.Text.Json;
using Abp.Domain.Repositories;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.AlarmObjects;

public interface IAlarmHandler
{
    int? TenantId { get; }
    int Incident { get; }
    int AlarmHeaderId { get; set; }
    int AlarmIndex { get; set; }
    string AlarmUid { get; }
    Task<bool> ResetEventAsync(EventCode eventCode, bool newAlarmCondition = false);
    Task DeleteAsync();
    Task<bool> AcknowledgeAsync();
    Task<bool> UpdateAlarmAsync(AlarmInfoMsg alarmInfoMsg);
    void SetLastTransactionIndex(int lastTransactionIndex);
}

class AlarmBase : IAlarmHandler
{
    private readonly AlarmHeader _alarmHeader;
    /// <summary>
    /// Priority of the event that the header's AlarmIndex points at; every comparison treats a
    /// smaller value as outranking a larger one.
    /// </summary>
    private int _currentPriority;
    /// <summary>
    /// Running transaction index: the constructors seed it from the message, UpdateAlarmAsync
    /// increments it before each use, and SetLastTransactionIndex overwrites it.
    /// </summary>
    private int _index ;
    /// <summary>
    /// Pending action events plus one reset entry per alarm event. It is serialized into AlarmData
    /// on each header write, and the alarm completes only when both the actions and the entries are
    /// exhausted.
    /// </summary>
    protected ResetAlarmData _resetAlarmData;

    /// <summary>
    /// Static, so it is shared by every handler instance, and a context replaced by one instance is
    /// then used by all of them.
    /// </summary>
    protected static quadavanDbContext _db;
    protected static DbSet<quadavanDbContext.IntReturn> _dbSet;

    /// <summary>
    /// Builds a fresh context when none exists or the current one cannot connect, then reports
    /// whether the possibly new context can connect; false means the new one failed too.
    /// </summary>
    private static bool CheckDbConnection()
    {
        if (_db is null || !_db.Database.CanConnect())
        {
            _db = quadavanServiceDbContext.CreateDbContext();
            _db.AlarmHeaders.IgnoreQueryFilters().IgnoreAutoIncludes();
            _db.AlarmTransactions.IgnoreQueryFilters().IgnoreAutoIncludes();
            _dbSet = _db.Set<quadavanDbContext.IntReturn>();
            _dbSet.IgnoreAutoIncludes().IgnoreQueryFilters();
        }

        return _db.Database.CanConnect();
    }

    protected virtual void InitialiseResetList(EventCode alarmCode)
    {
        
    }
    
    /// <summary>
    /// Creates a new alarm: seeds the reset data, inserts the header, records the first transaction
    /// and then applies subclass reset rules.
    /// </summary>
    public AlarmBase(AlarmInfoMsg alarmInfoMsg, int incident)
    {
        // Both actions start pending, so a new alarm cannot complete until an acknowledge and a
        // reset have each been processed by ResetEventAsync.
        _resetAlarmData = new ResetAlarmData
        {
            ActionEvents = new List<EventCode>
                { EventCode.AcknowledgeAction, EventCode.ResetAction },
            ResetEventList = new List<ResetEventData>()
        };
        // Without reset events the list stays empty, and completion then depends only on the
        // action events.
        if (alarmInfoMsg.ResetEvents != null)
        {
            _resetAlarmData.ResetEventList.Add(new ResetEventData
            {
                EventCode = alarmInfoMsg.EventCode,
                Index = alarmInfoMsg.Index,
                Priority = alarmInfoMsg.Priority,
                ResetEvents = alarmInfoMsg.ResetEvents
            });
        }

        _index = alarmInfoMsg.Index;

        // If the database is unreachable no header can be built, so construction fails.
        if (CheckDbConnection())
        {
            _alarmHeader = new AlarmHeader
            {
                AlarmState = AlarmState.Unacknowledged,
                CreationTime = DateTime.Now,
                AlarmUid = alarmInfoMsg.AlarmUid,
                TenantId = alarmInfoMsg.TenantId,
                Incident = incident,
                RegionId = alarmInfoMsg.RegionId,
                SiteId = alarmInfoMsg.SiteId,
                AlarmIndex = _index,
                AlarmData = JsonSerializer.Serialize(_resetAlarmData)
            };
            // Set after the header is built so that UpdatePersistentAlarm can also add the
            // PersistentAlarm action; the header column is filled before the insert below.
            PersistentAlarm = alarmInfoMsg.PersistentAlarm;

            // Device types whose enum value is below Tenancy take the controller id from the uid
            // as parent; the others leave ParentId null, which is sent as DBNull.
            if ((int)UidHelper.GetDeviceType(alarmInfoMsg.AlarmUid) < (int)DeviceType.Tenancy)
                _alarmHeader.ParentId = UidHelper.GetControllerId(alarmInfoMsg.AlarmUid);
            
            // The OUTPUT clause returns the new identity, so the header Id is known without a
            // second query.
            var insertSql = "insert into UmsAlarmHeader (AlarmState, CreationTime, AlarmUid, AlarmIndex, TenantId, " +
                            "Incident, RegionId, SiteId, AlarmData, ParentId, PersistentAlarm) " +
                            "output inserted.Id " +
                            "values (@AlarmState, @CreationTime, @AlarmUid, @AlarmIndex, @TenantId, @Incident, @RegionId, " +
                            "@SiteId, @AlarmData, @ParentId, @PersistentAlarm)";

            // Absent nullable ids are sent as DBNull because ADO.NET does not treat a null
            // parameter value as SQL NULL.
            var insertSqlParameters = new object[]
            {
                new SqlParameter("@AlarmState", (int)_alarmHeader.AlarmState),
                new SqlParameter("@CreationTime", _alarmHeader.CreationTime.ToUniversalTime()),
                new SqlParameter("@AlarmUid", _alarmHeader.AlarmUid),
                new SqlParameter("@AlarmIndex", _alarmHeader.AlarmIndex),
                new SqlParameter("@TenantId", (_alarmHeader.TenantId.HasValue ? alarmInfoMsg.TenantId : DBNull.Value)),
                new SqlParameter("@Incident", _alarmHeader.Incident),
                new SqlParameter("@RegionId", (_alarmHeader.RegionId.HasValue ? alarmInfoMsg.RegionId : DBNull.Value)),
                new SqlParameter("@SiteId", (_alarmHeader.SiteId.HasValue ? alarmInfoMsg.SiteId : DBNull.Value)),
                new SqlParameter("@AlarmData", _alarmHeader.AlarmData),
                new SqlParameter("@ParentId", (_alarmHeader.ParentId.HasValue ? _alarmHeader.ParentId : DBNull.Value)),
                new SqlParameter("@PersistentAlarm", _alarmHeader.PersistentAlarm)
            };
            
            // The single-row result is read through the IntReturn set, and its Value becomes the
            // header Id; First throws if the insert returns no row.
            _alarmHeader.Id = _dbSet.FromSqlRaw(insertSql, insertSqlParameters).AsEnumerable().First().Value;

            _currentPriority = alarmInfoMsg.Priority;
                
            var alarmTransaction = new AlarmTransaction
            {
                AlarmHeaderId = _alarmHeader.Id,
                CreationTime = _alarmHeader.CreationTime,
                EventCode = alarmInfoMsg.EventCode,
                Priority = (short) alarmInfoMsg.Priority,
                Color = TcUtility.GetPriorityColor(alarmInfoMsg.Priority),
                AlarmDescription = alarmInfoMsg.AlarmDescription,
                DeviceType = UidHelper.GetDeviceType(_alarmHeader.AlarmUid),
                AlarmIndex = _alarmHeader.AlarmIndex,
                PriorityAlarmOverlay = alarmInfoMsg.PriorityAlarmOverlay,
                DeviceTime = alarmInfoMsg.DeviceTime
            };
                    
            // The first transaction shares the header's creation time and index.
            AddAlarmTransaction(alarmTransaction);
                
            // Runs last, after the reset entry exists, so that a subclass override can edit the
            // list built above.
            InitialiseResetList(alarmInfoMsg.EventCode);
        }
        else
        {
            throw new InvalidOperationException("Database is unreachable; the alarm header could not be created.");
        }
    }
    
    /// <summary>
    /// Inserts one transaction row for this header. The AlarmIndex column takes the running _index,
    /// which equals the transaction's own AlarmIndex at both call sites; colour and device type are
    /// recomputed from the priority and the uid.
    /// </summary>
    private void AddAlarmTransaction(AlarmTransaction alarmTransaction)
    {
        var insertSql = "insert into UmsAlarmTransaction (AlarmHeaderId, CreationTime, EventCode, AlarmIndex, Priority, " +
                        "Color, AlarmDescription, DeviceType, DeviceTime, PriorityAlarmOverlay) values (@AlarmHeaderId, " +
                        "@CreationTime, @EventCode, @AlarmIndex, @Priority, " +
                        "@Color, @AlarmDescription, @DeviceType, @DeviceTime, @PriorityAlarmOverlay)";
        
        var insertSqlParameters = new object[]
        {
            new SqlParameter("@AlarmHeaderId", _alarmHeader.Id),
            new SqlParameter("@CreationTime", alarmTransaction.CreationTime.ToUniversalTime()),
            new SqlParameter("@EventCode", (int)alarmTransaction.EventCode),
            new SqlParameter("@Priority", alarmTransaction.Priority),
            new SqlParameter("@Color", TcUtility.GetPriorityColor((int)alarmTransaction.Priority)),
            new SqlParameter("@AlarmDescription", alarmTransaction.AlarmDescription),
            new SqlParameter("@DeviceType", UidHelper.GetDeviceType(_alarmHeader.AlarmUid)),
            new SqlParameter("@DeviceTime", ((alarmTransaction.DeviceTime.HasValue) && (alarmTransaction.DeviceTime.Value.Year > 2000)) ? alarmTransaction.DeviceTime : DBNull.Value),
            new SqlParameter("@AlarmIndex", _index),
            new SqlParameter("@PriorityAlarmOverlay", alarmTransaction.PriorityAlarmOverlay)
        };
        
        _db.Database.ExecuteSqlRaw(insertSql, insertSqlParameters);
    }
    
    /// <summary>
    /// Rebuilds a handler from a message that already carries state, reset data and incident,
    /// without touching the database; the header Id is not set here and is left to the
    /// AlarmHeaderId setter.
    /// </summary>
    public AlarmBase(AlarmInfoMsg alarmInfoMsg)
    {
        _currentPriority = alarmInfoMsg.Priority;
        _index = alarmInfoMsg.Index;

        _resetAlarmData = alarmInfoMsg.ResetAlarmData;

        _alarmHeader = new AlarmHeader
        {
            AlarmState = alarmInfoMsg.AlarmState,
            CreationTime = alarmInfoMsg.CreationTime,
            AlarmUid = alarmInfoMsg.AlarmUid,
            TenantId = alarmInfoMsg.TenantId,
            Incident = alarmInfoMsg.Incident,
            RegionId = alarmInfoMsg.RegionId,
            SiteId = alarmInfoMsg.SiteId,
            AlarmIndex = alarmInfoMsg.Index,
            AlarmData = JsonSerializer.Serialize(_resetAlarmData)
        };
        PersistentAlarm = alarmInfoMsg.PersistentAlarm;
    }
    
    /// <summary>
    /// Persistence is sticky: once true it stays true whatever later messages say. It adds
    /// PersistentAlarm to the pending actions only once, so the alarm cannot complete until that
    /// event has also been reset.
    /// </summary>
    private void UpdatePersistentAlarm(bool value)
    {
        _alarmHeader.PersistentAlarm = _alarmHeader.PersistentAlarm || value;

        if (_alarmHeader.PersistentAlarm && !_resetAlarmData.ActionEvents.Contains(EventCode.PersistentAlarm))
        {
            _resetAlarmData.ActionEvents.Add(EventCode.PersistentAlarm);
        }
    }

    public string AlarmUid => _alarmHeader.AlarmUid;
    public int Incident => _alarmHeader.Incident;
    public int AlarmHeaderId
    {
        get => _alarmHeader.Id;
        set => _alarmHeader.Id = value;
    }
    public int? TenantId {
        get => _alarmHeader.TenantId;
        set => _alarmHeader.TenantId = value;
    }
    public int AlarmIndex
    {
        get => _alarmHeader.AlarmIndex;
        set => _alarmHeader.AlarmIndex = value;
    }

    /// <summary>
    /// The private setter routes through UpdatePersistentAlarm, so assigning false never clears the
    /// flag.
    /// </summary>
    private bool PersistentAlarm
    {
        get => _alarmHeader.PersistentAlarm;
        set => UpdatePersistentAlarm(value);
    }

    /// <summary>
    /// Refreshes the shared context when it cannot connect, then treats acknowledgement as a reset
    /// by the AcknowledgeAction event.
    /// </summary>
    public virtual Task<bool> AcknowledgeAsync()
    {
        CheckDbConnection();
        return ResetEventAsync(EventCode.AcknowledgeAction);
    }

    /// <summary>
    /// Returns true when the event finished the alarm and the header was deleted; otherwise it
    /// persists the new state and returns false.
    /// </summary>
    public virtual async Task<bool> ResetEventAsync(EventCode eventCode, bool newAlarmCondition = false)
    {
        // Removing a code that is not pending changes nothing.
        _resetAlarmData.ActionEvents.Remove(eventCode);

        // Completion needs no pending actions and, checked entry by entry below, no entry that
        // still has reset events.
        var completed = _resetAlarmData.ActionEvents.Count == 0;
        var eventResetCurrentIndex = false;

        foreach (var x in _resetAlarmData.ResetEventList)
        {
            // An entry that lists the event is cleared as a whole, not just that one code. If any
            // cleared entry is the one the header points at, the current index has to move.
            if (x.ResetEvents.Contains(eventCode))
            {
                if (!eventResetCurrentIndex)
                {
                    eventResetCurrentIndex = x.Index == _alarmHeader.AlarmIndex;
                }

                x.ResetEvents.Clear();
            }

            if (completed)
            {
                completed = x.ResetEvents.Count == 0;
            }
        }

        if (completed)
        {
            await DeleteAsync();
        }
        else
        {
            // With a single entry there is nothing to move to. Example: the header is at index 1,
            // with entries 1 (priority 3), 2 (priority 5) and 3 (priority 2). The event clears
            // entry 1, so the first active entry gives index 2 and priority 5, and then entry 3's
            // lower value gives index 3 and priority 2.
            if (eventResetCurrentIndex && _resetAlarmData.ResetEventList.Count > 1)
            {
                var currentActiveEvent = _resetAlarmData.ResetEventList.FirstOrDefault(x => x.ResetEvents.Count > 0);

                if (currentActiveEvent is not null)
                {
                    _alarmHeader.AlarmIndex = currentActiveEvent.Index;
                    _currentPriority = currentActiveEvent.Priority;
                }
                
                foreach (var resetEvent in _resetAlarmData.ResetEventList)
                {
                    // When an active entry exists, only active entries compete; if none is active,
                    // every entry is compared against the priority already held.
                    if (currentActiveEvent is not null && resetEvent.ResetEvents.Count <= 0)
                    {
                        continue;
                    }
                    
                    if (resetEvent.Priority < _currentPriority)
                    {
                        _alarmHeader.AlarmIndex = resetEvent.Index;
                        _currentPriority = resetEvent.Priority;
                    }
                }
            }

            _alarmHeader.AlarmData = JsonSerializer.Serialize(_resetAlarmData);
            // Acknowledge sets Acknowledged, a new alarm condition reopens the alarm as
            // Unacknowledged, and any other event leaves the state unchanged.
            if (eventCode == EventCode.AcknowledgeAction)
            {
                _alarmHeader.AlarmState = AlarmState.Acknowledged;
            }
            else if (newAlarmCondition)
            {
                _alarmHeader.AlarmState = AlarmState.Unacknowledged;
            }

            // Only state, index and the serialized reset data are written; the other header
            // columns stay as inserted.
            var updateSql = "update UmsAlarmHeader set AlarmState=@AlarmState, AlarmIndex=@AlarmIndex, " +
                            "AlarmData=@AlarmData where Id=@Id";
            var updateSqlParameters = new object[]
            {
                new SqlParameter("@Id", _alarmHeader.Id),
                new SqlParameter("@AlarmState", (int)_alarmHeader.AlarmState),
                new SqlParameter("@AlarmIndex", _alarmHeader.AlarmIndex),
                new SqlParameter("@AlarmData", _alarmHeader.AlarmData)
            };
            
            await _db.Database.ExecuteSqlRawAsync(updateSql, updateSqlParameters);
        }

        return completed;
    }

    /// <summary>
    /// Removes the header row and then sends a status change with an empty event code list for the
    /// device; when the database cannot be reached it throws before any notification is sent.
    /// </summary>
    public async Task DeleteAsync()
    {
        if (CheckDbConnection())
        {
            await _db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsAlarmHeader where Id={_alarmHeader.Id}");

            await NotificationServiceClient.NotifyStatusChangedAsync(new StatusInfoMsg
                { DeviceUid = _alarmHeader.AlarmUid, EventCodes = new List<int>() });
        }
        else
        {
            throw new InvalidOperationException("Database is unreachable; the alarm header could not be deleted.");
        }
    }

    /// <summary>
    /// Records a further event on this alarm and returns whether that event finished the alarm.
    /// </summary>
    public async Task<bool> UpdateAlarmAsync(AlarmInfoMsg alarmInfoMsg)
    {
        if (CheckDbConnection())
        {
            // Each update takes the next transaction index through ++_index; for example, after
            // SetLastTransactionIndex(7) this transaction gets 8.
            var alarmTransaction = new AlarmTransaction
            {
                AlarmHeaderId = _alarmHeader.Id,
                CreationTime = DateTime.Now,
                EventCode = alarmInfoMsg.EventCode,
                Priority = (short) alarmInfoMsg.Priority,
                Color = TcUtility.GetPriorityColor(alarmInfoMsg.Priority),
                AlarmDescription = alarmInfoMsg.AlarmDescription,
                DeviceType = UidHelper.GetDeviceType(_alarmHeader.AlarmUid),
                AlarmIndex = ++_index,
                DeviceTime = alarmInfoMsg.DeviceTime,
                PriorityAlarmOverlay = alarmInfoMsg.PriorityAlarmOverlay
            };

            AddAlarmTransaction(alarmTransaction);

            if (alarmInfoMsg.AlarmEvent)
            {
                // An alarm event becomes current when no entry is active or when its priority
                // value is lower than the current one; otherwise the header keeps pointing at the
                // older event.
                if (!_resetAlarmData.ResetEventList.Any(x => x.ResetEvents.Count > 0) ||
                    alarmInfoMsg.Priority < _currentPriority)
                {
                    _currentPriority = alarmInfoMsg.Priority;
                    _alarmHeader.AlarmIndex = _index;
                }

                if (alarmInfoMsg.ResetEvents != null)
                {
                    // At most one entry exists per event code: a repeat of a code replaces that
                    // entry's priority, index and reset list instead of adding another entry.
                    var resetEventData =
                        _resetAlarmData.ResetEventList.FirstOrDefault(x => x.EventCode == alarmInfoMsg.EventCode);
                    if (resetEventData != null)
                    {
                        resetEventData.EventCode = alarmInfoMsg.EventCode;
                        resetEventData.Priority = (short) alarmInfoMsg.Priority;
                        resetEventData.Index = _index;
                        resetEventData.ResetEvents = alarmInfoMsg.ResetEvents;
                    }
                    else
                    {
                        _resetAlarmData.ResetEventList.Add(new ResetEventData
                        {
                            EventCode = alarmInfoMsg.EventCode,
                            Priority = (short) alarmInfoMsg.Priority,
                            Index = _index,
                            ResetEvents = alarmInfoMsg.ResetEvents
                        });
                    }

                    // Persistence is taken only from messages that carry reset events.
                    PersistentAlarm = alarmInfoMsg.PersistentAlarm;
                }
            }
        }

        // The incoming event also acts as a reset: it is removed from the pending actions and
        // clears any entry that lists it. AlarmEvent is passed as the new-condition flag, which
        // reopens the alarm.
        return await ResetEventAsync(alarmInfoMsg.EventCode, alarmInfoMsg.AlarmEvent);
    }

    /// <summary>
    /// Sets the counter that UpdateAlarmAsync increments, so the next transaction index is
    /// lastTransactionIndex plus one.
    /// </summary>
    public void SetLastTransactionIndex(int lastTransactionIndex)
    {
        _index = lastTransactionIndex;
    }
}
