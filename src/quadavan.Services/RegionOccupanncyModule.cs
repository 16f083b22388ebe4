/*
 * Tracks how many cardholders are inside occupancy regions and raises limit events when a region's
 * capacity is exceeded. RunAsync loads active region mappings into two caches: per-region limit
 * settings and, per device uid, the regions that device leads into or out of. ProcessActivityEvent
 * turns access-granted events from those devices into inserted or deleted activity rows and queues
 * the affected region ids. A one-shot timer, rearmed after each pass, drains that queue under a
 * semaphore shared with the queuing side, sending a status notification and recounting occupancy
 * for each region.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using Abp.Collections.Extensions;
using Abp.Domain.Entities;
using System.Collections.Generic;
using quadavan.Entities;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using System.Threading;
using quadavan.ServiceCore.Api;
using Microsoft.Data.SqlClient;

namespace quadavan.Services
{
    class RegionOccupanncyModule : CardholderActivityModule
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Region id to parsed limit settings and live count; holds only regions with a nonzero
        /// capacity limit or hard-limit enforcement, and when it is empty ProcessActivityEvent
        /// skips activity tracking entirely.
        /// </summary>
        private ConcurrentDictionary<int, RegionInfo> _cachedRegionLimitInfo = new ConcurrentDictionary<int, RegionInfo>();
        /// <summary>
        /// Device uid to the regions that device is mapped to, with each mapping's entry type;
        /// filled for every active occupancy mapping, limited or not.
        /// </summary>
        private ConcurrentDictionary<string, List<OccupancyInfo>> _cachedDeviceRegionInfo = new ConcurrentDictionary<string, List<OccupancyInfo>>();
        private Timer _notifyTimer;
        private const long NotificationInterval = 1000; // arbitrary 1 second, depends on how accurate we want to update the front-end since this doesn't impact our
                                                        // requirement.

        private readonly SemaphoreSlim _semSyncSendOnTimer;
        /// <summary>
        /// Region ids awaiting notification; being a set, three events for region 7 inside one
        /// interval yield a single notification. Guarded by _semSyncSendOnTimer.
        /// </summary>
        private HashSet<int> _pendingNotification;

        public RegionOccupanncyModule(ILogger logger)
        {
            _logger = logger;

            // Period 0 makes this a one-shot timer first firing after NotificationInterval
            // milliseconds; OnTimerActivated rearms it in its finally block, so each pass finishes
            // before the next is scheduled.
            _notifyTimer = new Timer(OnTimerActivated, null, NotificationInterval, 0);
            _pendingNotification = new HashSet<int>();
            _semSyncSendOnTimer = new SemaphoreSlim(1, 1);
        }

        private async void OnTimerActivated(object? state)
        {
            try
            {
                // Held for the whole pass so PrepareForNotification cannot add to the set while it
                // is being enumerated.
                await _semSyncSendOnTimer.WaitAsync();

                // Notify each pending region
                foreach (var regionId in _pendingNotification)
                {
                    var helloMsg = new StatusInfoMsg()
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Region, 0, regionId),
                        EventCodes = [],
                    };
                    await NotificationServiceClient.NotifyStatusChangedAsync(helloMsg);

                    // Everytime there's a notification, update the region's active count as well.
                    await UpdateActiveCount(regionId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Region occupancy notification pass failed");
            }
            finally
            {
                // Runs even when a pass throws, so regions not yet notified in that pass are
                // dropped rather than retried.
                _pendingNotification.Clear();
                _semSyncSendOnTimer.Release();

                // Kick the timer once again
                _notifyTimer.Change(NotificationInterval, 0);
            }
        }
        public override Task RunAsync()
        {
            return LoadRegionOccupancySettings();
        }

        /// <summary>
        /// Load occupancy configuration of active regions
        /// </summary>
        async Task LoadRegionOccupancySettings(int? regionId = null)
        {
            // Start a new list for accumulating region configurations, or drop only the region
            // being reloaded so other regions stay cached.
            if (regionId == null)
            {
                _cachedRegionLimitInfo.Clear();
                _cachedDeviceRegionInfo.Clear();
            }
            else
            {
                _cachedRegionLimitInfo.TryRemove(regionId.Value, out _);
                // Device entries stay even if their list becomes empty; GetConfiguredRegions then
                // returns that empty list and the caller stops.
                foreach (var deviceRegions in _cachedDeviceRegionInfo.Values)
                    deviceRegions.RemoveAll(x => x.RegionId == regionId.Value);
            }

            // Load all active region
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // A null regionId disables the region filter, loading every active Occupancy and
                // OccupancyLimit mapping.
                var regions = await db.AreaMapping.AsNoTracking().Where(x => x.State &&
                    (x.RegionMapType == RegionMapType.OccupancyLimit || x.RegionMapType == RegionMapType.Occupancy) &&
                    (regionId == null || regionId == x.RegionId)).ToListAsync();

                foreach (var region in regions)
                {
                    if (!_cachedRegionLimitInfo.ContainsKey(region.RegionId))
                    {
                        var configStr = RegionOccupanncyHelper.GetConfigStr(db.Regions, region.RegionId);
                        // The second argument tells Parse whether the mapping is OccupancyLimit
                        // rather than plain Occupancy.
                        var regionInfo = RegionOccupanncyHelper.Parse(configStr, region.RegionMapType == RegionMapType.OccupancyLimit);

                        // Regions with no capacity limit and no hard enforcement are not cached
                        // here, so UpdateActiveCount ignores them.
                        if (regionInfo.CapacityLimit != 0 || regionInfo.EnforceHardLimit)
                            _cachedRegionLimitInfo.TryAdd(region.RegionId, regionInfo);
                    }

                    // Eventhough we may not subscribe active count, we'll need deviceuid->RegionInfo for activity monitoring
                    // and accumulate vehicle occupans into specified regions.
                    if (!_cachedDeviceRegionInfo.TryGetValue(region.DeviceId, out var deviceUids))
                    {
                        deviceUids = new List<OccupancyInfo>();
                        _cachedDeviceRegionInfo.TryAdd(region.DeviceId, deviceUids);
                    }

                    // Skips a second mapping of the same device to the same region, keeping the
                    // first entry type.
                    if (deviceUids.Find(x => x.RegionId == region.RegionId) == null)
                        deviceUids.Add(new OccupancyInfo(region.RegionId, region.EntryType));
                }

                foreach (var regionLimitInfo in _cachedRegionLimitInfo)
                {
                    // Runs for every cached region, including ones not reloaded, with raiseEvent
                    // false so a load can set AlarmRaised without sending RegionLimitReached.
                    await UpdateActiveCount(regionLimitInfo.Key, false);
                }
            }
        }

        /// <summary>
        /// Access granted and exit cleared events that move a cardholder into or out of a region.
        /// </summary>
        bool IsAccessGrantedEvent(EventCode eventCode)
        {
            return  eventCode == EventCode.RequestAccessGranted ||
                    eventCode == EventCode.VehicleAccessGranted ||
                    eventCode == EventCode.AccessGrantedNoCommand ||
                    eventCode == EventCode.RotationITMeansCleared ||
                    eventCode == EventCode.HardRotationCleared ||
                    eventCode == EventCode.VehicleExitMeansCleared ||
                    eventCode == EventCode.RequestToExitMeansCleared;
        }

        public async Task ProcessActivityEvent(EventCosInfo eventCosInfo)
        {
            // A limits-changed event reloads settings when the address is Cardholder (all regions
            // if RegionId is null), or only queues a notification for Site or Region addresses.
            if (eventCosInfo.EventCode == EventCode.LimitsWerevChanged)
            {
                if (eventCosInfo.DeviceAddress == (int)DeviceType.Cardholder)
                {
                    await LoadRegionOccupancySettings(eventCosInfo.RegionId);
                }
                else if (eventCosInfo.DeviceAddress == (int)DeviceType.Site || eventCosInfo.DeviceAddress == (int)DeviceType.Region)
                {
                    if (eventCosInfo.RegionId != null)
                    {
                        await PrepareForNotification(eventCosInfo.RegionId.Value);
                    }
                }
            }

            if (_cachedRegionLimitInfo.Count == 0)
                return;

            // Only events with a cardholder and one of the grant or cleared codes change
            // occupancy.
            if (eventCosInfo.CardHolderId > 0 && IsAccessGrantedEvent(eventCosInfo.EventCode))
            {
                var entity = new CardholderActivity()
                {
                    ActivityType = ActivityType.VehicleRegion,
                    CardholderId = eventCosInfo.CardHolderId.Value,
                    DeviceUid = eventCosInfo.DeviceUid,
                    EventCode = eventCosInfo.EventCode,
                    TimeStamped = eventCosInfo.OccurredTime,
                    EventDescription = eventCosInfo.EventDescription,
                };

                // Reader events naming a door in OtherInfo are attributed to that door, since
                // region mappings are looked up by the device uid stored in each mapping.
                if (UidHelper.GetDeviceType(entity.DeviceUid) == DeviceType.Reader || UidHelper.GetDeviceType(entity.DeviceUid) == DeviceType.VehicleReader)
                {
                    if (!string.IsNullOrEmpty(eventCosInfo.EventInfoData.OtherInfo) &&
                        UidHelper.GetDeviceType(eventCosInfo.EventInfoData.OtherInfo) == DeviceType.Door)
                    {
                        entity.DeviceUid = eventCosInfo.EventInfoData.OtherInfo;
                    }
                }

                var regions = await GetConfiguredRegions(entity.DeviceUid);
                if (regions.IsNullOrEmpty())
                    return;

                foreach (var region in regions)
                {
                    // The same entity is reused for every region, with only RegionId changing
                    // between iterations.
                    entity.RegionId = region.RegionId;

                    // Ingress mappings record the cardholder as inside the region; any other entry
                    // type removes that record.
                    if (region.EntryType == EntryType.Ingress)
                    {
                        await CreateOrUpdateCardholderActivity(entity);
                    }
                    else
                    {
                        await DeleteCardholderActivity(entity);
                    }

                    await PrepareForNotification(entity.RegionId);
                }
            }
        }

        Task RaiseSendingEventAsync(int regionId, EventCode eventCode, string? reason = null)
        {
            // Builds the uid of the region, as the status notification of the region does.
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.Region, 0, regionId);
            return base.RaiseEventAsync(deviceUid, eventCode, reason);
        }

        private async Task PrepareForNotification(int regionId)
        {
            try
            {
                await _semSyncSendOnTimer.WaitAsync();
                // Only queues the id; the timer sends the notification and recounts within
                // NotificationInterval.
                _pendingNotification.Add(regionId);
            }
            finally
            {
                _semSyncSendOnTimer.Release();
            }
        }

        private async Task UpdateActiveCount(int regionId, bool raiseEvent = true)
        {
            if (_cachedRegionLimitInfo.ContainsKey(regionId))
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    // Regions cached only for hard enforcement, with limit 0, are not counted.
                    if (_cachedRegionLimitInfo[regionId].CapacityLimit > 0)
                    {
                        var activeCount = await db.CardholderActivities.Where(x => x.ActivityType == ActivityType.VehicleRegion &&
                            x.RegionId == regionId).CountAsync();

                        _cachedRegionLimitInfo[regionId].ActiveCount = activeCount;

                        // The alarm toggles on edges: with limit 10, a count of 11 raises
                        // RegionLimitReached once, 12 does nothing more, and a drop to 10 raises
                        // RegionLimitInactive and clears the flag.
                        if (activeCount > _cachedRegionLimitInfo[regionId].CapacityLimit)
                        {
                            if (!_cachedRegionLimitInfo[regionId].AlarmRaised)
                            {
                                // The flag is set even when raiseEvent is false, so later passes
                                // still above the limit stay silent.
                                if (raiseEvent)
                                    await RaiseSendingEventAsync(regionId, EventCode.RegionLimitReached);

                                _cachedRegionLimitInfo[regionId].AlarmRaised = !_cachedRegionLimitInfo[regionId].AlarmRaised;
                            }

                            // Do nothing, if already raised
                        }
                        else
                        {
                            if (_cachedRegionLimitInfo[regionId].AlarmRaised)
                            {
                                // Unlike the raise path, the clear event is sent regardless of
                                // raiseEvent.
                                await RaiseSendingEventAsync(regionId, EventCode.RegionLimitInactive);
                                _cachedRegionLimitInfo[regionId].AlarmRaised = !_cachedRegionLimitInfo[regionId].AlarmRaised;
                            }
                        }
                    }
                }
            }
        }

        async Task DeleteCardholderActivity(CardholderActivity entity)
        {
            // Removes the cardholder's row for this region whatever device recorded it; values go
            // in as parameters rather than SQL text.
            var sql = @"delete from UmsCardholderActivity where ActivityType=@ActivityType and CardholderId=@CardholderId and RegionId=@RegionId";
            var sqlParameters = new object[]
            {
                new SqlParameter("@ActivityType", ActivityType.VehicleRegion),
                new SqlParameter("@CardholderId", entity.CardholderId),
                new SqlParameter("@RegionId", entity.RegionId),
            };

            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                await db.Database.ExecuteSqlRawAsync(sql, sqlParameters);
                await db.SaveChangesAsync();
            }
        }

        Task<List<OccupancyInfo>> GetConfiguredRegions(string deviceUid)
        {
            if (_cachedDeviceRegionInfo.ContainsKey(deviceUid))
            {
                // Returns the cached list itself; unknown devices get a fresh empty list.
                return Task.FromResult(_cachedDeviceRegionInfo[deviceUid]);
            }

            return Task.FromResult(new List<OccupancyInfo>());
        }

        async Task CreateOrUpdateCardholderActivity(CardholderActivity entity)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                // This upsert keeps one row per cardholder, region and activity type.
                var existing = await db.CardholderActivities.FirstOrDefaultAsync(x => x.CardholderId == entity.CardholderId &&
                    x.RegionId == entity.RegionId &&
                    x.ActivityType == entity.ActivityType);

                if (existing == null)
                {
                    // Reset because the entity is reused across regions and may still carry the
                    // previous region's key; 0 leaves the key unset for the insert.
                    entity.Id = 0;
                    await db.CardholderActivities.AddAsync(entity);
                }
                else
                {
                    // Copying the found key makes the update target that existing row.
                    entity.Id = existing.Id;

                    await UpdateCardholderActivity(db, entity);
                }

                await db.SaveChangesAsync();
            }
        }
    }
}
