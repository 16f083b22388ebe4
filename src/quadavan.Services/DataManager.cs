/*
 * Writes event history and device status rows to SQL Server through EF Core contexts, reads
 * controller and status data back, and caches per-device custom event category settings. History
 * logging reuses one context held in a field, which is re-created when it is null or cannot
 * connect, while the other database methods each open and dispose their own context. Status
 * updates delete the device's earlier rows for the same and the listed codes before inserting the
 * new row. Category lookups go through a concurrent dictionary that is filled under a one-slot
 * semaphore on a miss, and ClearCustomEventCat removes entries by the key that BuildCcatKey
 * builds.
 */
using Abp.Extensions;
using Abp.Localization;
using Abp.Localization.Sources;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using IStatusInfo = quadavan.ServiceCore.Shared.IStatusInfo;

namespace quadavan.Services
{
    public class DataManager : ILogHistory, IStatusData
    {
        /// <summary>
        /// Renders a value as SQL literal text. For example, ValueOrNull&lt;int?&gt;(5).Value()
        /// gives "5", a null item gives "null", and Value(true) on "abc" gives "'abc'".
        /// </summary>
        public class ValueOrNull<T>
        {
            private T _item;

            public ValueOrNull(T item) { _item = item; }

            /// <summary>
            /// Object.Equals with null covers both null references and a Nullable&lt;T&gt; without
            /// a value, because boxing an empty nullable yields null.
            /// </summary>
            public bool IsNull() { return Object.Equals(_item, null); }

            /// <summary>
            /// Returns "null" when the item is null or when condition is false, so a caller can
            /// force a SQL null while still holding a value.
            /// </summary>
            public object Value(bool quoted = false, bool condition = true)
            {
                if (condition && !Object.Equals(_item, null))
                {
                    if (quoted)
                    {
                        return "'" + _item.ToString() + "'";
                    }
                    else
                    {
                        return _item.ToString();
                    }
                }
                else
                    return "null";
            }
        };

        private readonly Microsoft.Extensions.Logging.ILogger _logger = ServiceLogger.Instance.GetLogger();
        private readonly quadavanDbContext _dbEventCat = quadavanServiceDbContext.CreateDbContext();
        private readonly ILocalizationSource _localizationSource;
        /// <summary>
        /// With a count of one, this serialises the database lookups that ReadCustomEventCatAsync
        /// makes on a cache miss.
        /// </summary>
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// Keyed by BuildCcatKey. A stored null records that no category row exists, so that lookup
        /// is not repeated.
        /// </summary>
        private ConcurrentDictionary<string, CCatEventInfo> _cachedCustomEventInfo;

        /// <summary>
        /// Starts as null, so the first LogHistoryEventAsync call creates it through
        /// CheckDbConnection.
        /// </summary>
        private quadavanDbContext _db;

        public DataManager(ILocalizationSource localizationSource)
        {
            _cachedCustomEventInfo = new ConcurrentDictionary<string, CCatEventInfo>();
            _semaphore = new SemaphoreSlim(1, 1);
            _localizationSource = localizationSource;
        }

        /// <summary>
        /// Takes the context by ref so that it can swap in a new one. CanConnect makes a round trip
        /// to the server on every call.
        /// </summary>
        private static void CheckDbConnection(ref quadavanDbContext db)
        {
            if (db == null || !db.Database.CanConnect())
            {
                db = quadavanServiceDbContext.CreateDbContext();
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. It also writes EventDescription and
        /// ProcessedTime back onto eventCosInfo. Insert errors are logged rather than thrown, so
        /// the caller cannot tell that a row was not written.
        /// </summary>
        public Task LogHistoryEventAsync(string DisplayFormatResx, EventCosInfo eventCosInfo, string translatedEventDescription)
        {
            _logger.LogDebug("--- Logging event to history " + DisplayFormatResx);
            // This sits outside the try, so an exception while creating or testing the context
            // reaches the caller instead of being logged.
            CheckDbConnection(ref _db);
            try
            {
                string? eventInfoData = JsonSerializer.Serialize(eventCosInfo.EventInfoData);

                // Translates only when the caller passed no description, using the event code, the
                // resource format and the event's data.
                if (translatedEventDescription.IsNullOrEmpty())
                {
                    translatedEventDescription = EventServiceHelper.TranslateEventDescription(_localizationSource, (int)eventCosInfo.EventCode,
                                DisplayFormatResx, eventCosInfo.EventInfoData);
                }
                eventCosInfo.EventDescription = translatedEventDescription;
                // This UTC timestamp is also what the CreationTime column receives.
                eventCosInfo.ProcessedTime = DateTime.UtcNow;
                string sql = @"insert into UmsHistoryLog (CreationTime, EventUid, DeviceType, EventCode, DisplayFormatResx, ParentUid, UserNumber, CardHolderId,
                                OperatorId, EventInfoData, TenantId, RegionId, SiteId, ControllerId, DeviceName, DeviceAddress, DeviceTime, EventDescription, Priority,
                                Incident, OutputToApi) values (
                    @CreationTime, @EventUid, @DeviceType, @EventCode, @DisplayFormatResx, @ParentUid, @UserNumber, @CardHolderId,
                    @OperatorId, @EventInfoData, @TenantId, @RegionId, @SiteId, @ControllerId, @DeviceName, @DeviceAddress, @DeviceTime, @EventDescription, @Priority,
                    @Incident, @OutputToApi)";

                // Missing optional values are sent as DBNull.Value, because a parameter whose
                // value is a CLR null is not sent as SQL NULL.
                object[] sqlParams = new object[] {
                    new SqlParameter("@CreationTime", eventCosInfo.ProcessedTime),
                    new SqlParameter("@EventUid", eventCosInfo.DeviceUid),
                    new SqlParameter("@DeviceType", (int)UidHelper.GetDeviceType(eventCosInfo.DeviceUid)),
                    new SqlParameter("@EventCode", (int)eventCosInfo.EventCode),
                    new SqlParameter("@DisplayFormatResx", DisplayFormatResx),
                    new SqlParameter("@ParentUid", eventCosInfo.ParentUid == null ? DBNull.Value : eventCosInfo.ParentUid),
                    new SqlParameter("@UserNumber", !eventCosInfo.UserNumber.HasValue ? DBNull.Value : eventCosInfo.UserNumber),
                    new SqlParameter("@CardHolderId", !eventCosInfo.CardHolderId.HasValue ? DBNull.Value : eventCosInfo.CardHolderId),
                    new SqlParameter("@OperatorId", !eventCosInfo.OperatorId.HasValue ? DBNull.Value : eventCosInfo.OperatorId),
                    new SqlParameter("@EventInfoData", eventInfoData == null ? DBNull.Value : eventInfoData),
                    new SqlParameter("@TenantId", !eventCosInfo.TenantId.HasValue ? DBNull.Value : eventCosInfo.TenantId),
                    new SqlParameter("@RegionId", !eventCosInfo.RegionId.HasValue ? DBNull.Value : eventCosInfo.RegionId),
                    new SqlParameter("@SiteId", !eventCosInfo.SiteId.HasValue ? DBNull.Value : eventCosInfo.SiteId),
                    new SqlParameter("@ControllerId", !eventCosInfo.ControllerId.HasValue ? DBNull.Value : eventCosInfo.ControllerId),
                    new SqlParameter("@DeviceName", eventCosInfo.DeviceName == null ? DBNull.Value : eventCosInfo.DeviceName),
                    new SqlParameter("@DeviceAddress", !eventCosInfo.DeviceAddress.HasValue ? DBNull.Value : eventCosInfo.DeviceAddress),
                    new SqlParameter("@DeviceTime", (eventCosInfo.OccurredTime.Year > 2000 ?  eventCosInfo.OccurredTime : DBNull.Value)),
                    new SqlParameter("@EventDescription",(translatedEventDescription == null ? DBNull.Value : translatedEventDescription)),
                    new SqlParameter("@Priority", eventCosInfo.Priority),
                    new SqlParameter("@Incident", !eventCosInfo.Incident.HasValue ? DBNull.Value : eventCosInfo.Incident),
                    new SqlParameter("@OutputToApi", eventCosInfo.OutputToApi),
                };

                // The values travel as SqlParameter objects, so none of them are spliced into the
                // SQL text.
                _db.Database.ExecuteSqlRaw(sql, sqlParams);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to update history record '" + DisplayFormatResx + "'");
                _logger.LogError(ex.Message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes every status row for the device whose code is in the list. An empty list matches
        /// nothing and deletes nothing. RemoveRange loads the matching rows, and SaveChanges then
        /// issues the deletes.
        /// </summary>
        public void ClearDeviceStatus(string deviceUid, IList<EventCode> eventCodes)
        {
            _logger.LogDebug("ClearDeviceStatus for {device}", deviceUid);

            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var toDelete = db.DeviceStatuses!.Where(s => eventCodes.Contains((EventCode)s.EventCode) && s.StatusUid == deviceUid);
                db.RemoveRange(toDelete);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Replaces the device's status for one event code. Errors from either SQL statement are
        /// logged, not thrown.
        /// </summary>
        public Task UpdateStatus(IStatusInfo statusInfo, IList<EventCode> clearEventCodes)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                _logger.LogDebug("--- UpdateStatus for " + statusInfo.DeviceUid);
                // This is computed before the try, so an exception here is not caught by the
                // handler below.
                var statusFilter = UidHelper.BuildStatusFilter(UidHelper.GetDeviceType(statusInfo.DeviceUid), statusInfo.EventCode);
                try
                {
                    // Builds an IN list that starts with the status's own code and has codes from
                    // clearEventCodes appended. For example, own code 10 with clear codes [10, 12,
                    // 15] gives "in (10, 12, 15"; the closing parenthesis is added when the
                    // statement runs.
                    var deleteSql = "delete from UmsDeviceStatus where StatusUid = " +
                        $"@StatusUid and EventCode in ({(int)statusInfo.EventCode}";
                    foreach (var cc in clearEventCodes)
                    {
                        // Skips the status's own code, which is already first in the list.
                        if (cc == statusInfo.EventCode)
                        {
                            continue;
                        }
                        deleteSql += $", {(int)cc}";
                    }

                    // TenantId and statusFilter are inlined as text, and a null tenant becomes the
                    // SQL literal null. CreationTime uses local time with milliseconds, unlike the
                    // UTC time used for history rows.
                    var insertSql = $"insert into UmsDeviceStatus (StatusUid, TenantId, EventCode, ResourceText, StatusFilter, CreationTime) values " +
                        $"(@StatusUid, {new ValueOrNull<int?>(statusInfo.TenantId).Value()}, {(int)statusInfo.EventCode}, @ResourceText, {statusFilter}, " +
                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}')";
                    // The delete runs first, so the insert replaces any earlier row for this
                    // device and code rather than adding a second one. A null DeviceUid is sent as
                    // an empty string.
                    db.Database.ExecuteSqlRaw(deleteSql + ")",
                        new SqlParameter("@StatusUid", (object?)statusInfo.DeviceUid ?? string.Empty));
                    db.Database.ExecuteSqlRaw(insertSql,
                        new SqlParameter("@StatusUid", (object?)statusInfo.DeviceUid ?? string.Empty),
                        new SqlParameter("@ResourceText", (object?)statusInfo.ResourceText ?? string.Empty));
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to update status table for " + statusInfo.DeviceUid);
                    _logger.LogError(ex.Message);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the codes of all status rows for the device, or an empty list when there are
        /// none. The await inside the using block keeps the context alive until the query finishes.
        /// </summary>
        public async Task<List<EventCode>> GetDeviceStatusAsync(string deviceUid)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                return await db.DeviceStatuses!.Where(s => s.StatusUid == deviceUid).Select(s => (EventCode)s.EventCode).ToListAsync();
            }
        }

        /// <summary>
        /// Lists controller devices that are not deleted, joined to their base configuration, which
        /// is the one whose SubType is null. A device with several such configurations appears once
        /// for each of them.
        /// </summary>
        public IList<PanelData> GetAllControllers()
        {
            List<PanelData> controllers = new List<PanelData>();
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var deviceData = (from p in db.Devices
                                  join config in db.DeviceConfigs on p.Id equals config.DeviceId
                                  where (int)p.Type == (int)quadavan.ServiceCore.Shared.DeviceType.Controller &&
                                        config.SubType == null && p.IsDeleted == false
                                  select new
                                  {
                                    p.Id,
                                    p.Name,
                                    p.TenantId,
                                    p.Identity,
                                    p.DeviceUid,
                                    p.Enabled,
                                    p.DeviceConfigs,
                                  });
                // Any() runs a separate query before ToArray runs the full one. With no matching
                // rows, an empty list is returned.
                if (deviceData.Any())
                {
                    foreach (var item in deviceData.ToArray())
                    {
                        PanelData controller = new PanelData();
                        controller.Id = item.Id;
                        controller.SerialNo = item.Identity;
                        controller.DeviceUid = item.DeviceUid;
                        controller.DeviceName = item.Name;
                        controller.TenantId = item.TenantId;
                        controller.Enabled = item.Enabled;

                        // Uses the first base configuration's ConfigData, read as an
                        // EnrollmentConfig, for the comms settings. DecryptControllerSecrets then
                        // fills the secrets into the PanelData.
                        var config = item.DeviceConfigs.FirstOrDefault(x => x.SubType == null);
                        if (config != null && !string.IsNullOrEmpty(config.ConfigData))
                        {
                            var deviceConfig = JsonSerializer.Deserialize<EnrollmentConfig>(config.ConfigData);
                            controller.CommsType = deviceConfig.CommsType;
                            controller.NetworkPort = deviceConfig.NetworkPort;
                            controller.WebAuthServer = deviceConfig.WebAuthServer;
                            DataService.PanelDataHandler.DecryptControllerSecrets(deviceConfig, controller);
                        }
                        controllers.Add(controller);
                    }
                }
            }
            return controllers;
        }

        /// <summary>
        /// Interpolating the enum gives its name, or its number when the value is not defined. For
        /// example, device "D1" gives "D1-" followed by that name. ClearCustomEventCat callers must
        /// build keys the same way.
        /// </summary>
        public static string BuildCcatKey(string deviceUid, EventCode eventCode)
        {
            return $"{deviceUid}-{eventCode}";
        }

        /// <summary>
        /// A cache hit returns without taking the semaphore. On a miss, this reads the first
        /// category row that joins the device's id with the event code, maps it, and caches the
        /// result. The cache is not checked again after the wait, so concurrent misses on one key
        /// each query in turn.
        /// </summary>
        public async Task<CCatEventInfo?> ReadCustomEventCatAsync(string deviceUid, EventCode eventCode)
        {
            CCatEventInfo? cCatEventInfo = null;
            var ccatKey = DataManager.BuildCcatKey(deviceUid, eventCode);

            if (_cachedCustomEventInfo.ContainsKey(ccatKey))
            {
                cCatEventInfo = _cachedCustomEventInfo[ccatKey];
            }
            else
            {
                await _semaphore.WaitAsync();
                try
                {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    var ec = await (from x in db.Devices
                                    join cfg in db.EventCategories on x.Id equals cfg.DeviceId
                                    where x.DeviceUid == deviceUid && cfg.EventCode == eventCode
                                    select cfg).FirstOrDefaultAsync();
                    if (ec != null)
                    {
                        // EventCode comes from the argument, not from the row, and AlarmEvent is
                        // taken from AlarmMonitor.
                        cCatEventInfo = new CCatEventInfo
                        {
                            Priority = ec.Priority,
                            AlarmEvent = ec.AlarmMonitor,
                            AckRequired = ec.AckRequired,
                            Color = ec.Color,
                            CustomText = ec.CustomText,
                            EventCode = eventCode,
                            Flashing = ec.Flashing,
                            FollowUpAckRequired = ec.FollowUpAckRequired,
                            LogToHistory = ec.LogToHistory,
                            OutputToApi = ec.OutputToApi,
                            EmailOnEvent = ec.EmailOnEvent,
                            PriorityAlarmOverlay = ec.PriorityAlarmOverlay,
                            PushNotification = ec.PushNotification,
                            RespondeRequired = ec.RespondeRequired,
                            RestoralRequired = ec.RestoralRequired,
                            RestoredType = ec.RestoredType,
                            Icon = ec.Icon
                        };
                    }
                }

                // A null result is cached too, so a device with no category row is not queried
                // again until its key is cleared.
                _cachedCustomEventInfo[ccatKey] = cCatEventInfo;
                }
                finally
                {
                    // Releasing in finally means a failed query cannot leave the semaphore held
                    // and block every later miss.
                    _semaphore.Release();
                }
            }

            return cCatEventInfo;
        }

        /// <summary>
        /// Drops one cached entry, so the next read reloads it from the database. Removing a key
        /// that is not present does nothing.
        /// </summary>
        public void ClearCustomEventCat(string ccatKey)
        {
            _cachedCustomEventInfo.TryRemove(ccatKey, out CCatEventInfo? removeCCatEventInfo);
        }
    }
}
