/*
 * Tracks when each cardholder was last active and raises inactivity warning and expiry events. An
 * in-memory cache keyed by cardholder id is filled from the database and kept in step with it as
 * activities arrive. A one-shot timer scans that cache and processes cardholders whose last
 * timestamp is older than the threshold, then re-arms itself for the next run. Only one rebuild of
 * the cache runs at a time, guarded by a single-slot semaphore.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal partial class InactivityCardholderModule : CardholderActivityModule
    {
        private ILogger _logger;
        private Timer _trackingTimer;
        private TimeSpan _warningTime;
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// A zero value for this or the warning time turns that check off in
        /// ProcessCardholderActivity.
        /// </summary>
        private TimeSpan _expiryTime;
        private bool _autoVoidEnabled;
        private bool _initialStartup;
        /// <summary>
        /// Keyed by cardholder id, so each cardholder has at most one cached activity row.
        /// </summary>
        private ConcurrentDictionary<int, ActivityInfo> _cachedCardholderActivities;
        public InactivityCardholderModule(ILogger logger)
        {
            _logger = logger;
            _autoVoidEnabled = false;
            _initialStartup = true;
            // Both spans start at zero, which disables warnings and expiry until other values are
            // assigned.
            _expiryTime = _warningTime = TimeSpan.FromDays(0);
            _cachedCardholderActivities = new ConcurrentDictionary<int, ActivityInfo>();           
            // Initial count of one lets only one caller rebuild the cache at a time.
            _semaphore = new SemaphoreSlim(1);
        }
        public override Task RunAsync()
        {
            return LoadInactivitySettings();
        }
        private async Task CheckAndBuildActivityTable()
        {
            _semaphore.Wait();
            try
            {
                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    // The cardholder activity table is seeded first if it has no NotSpecified rows
                    // yet.
                    if (!await db.CardholderActivities.AnyAsync(x => x.ActivityType == ActivityType.NotSpecified))
                    {
                        await InitialiseCardholderActivity(db);
                    }
                    // The inner join drops activities whose cardholder row is missing, and a null
                    // exemption flag is read as not exempt.
                    var list = await db.CardholderActivities.Join(db.CardHolders, activity => activity.CardholderId, cardholder => cardholder.Id, (activity, cardholder) => new { activity, cardholder })
                        .Where(j => j.activity.ActivityType == ActivityType.NotSpecified)
                        .Select(x => new ActivityInfo
                        {
                            Id = x.activity.Id,
                            CardholderId = x.activity.CardholderId,
                            TimeStamped = x.activity.TimeStamped,
                            WarningRaised = x.activity.WarningRaised,
                            Expired = x.activity.Expired,
                            InactivityExempted = x.cardholder.InactivityExempted ?? false
                        }).ToListAsync();
                    foreach (var item in list)
                    {
                        // The indexer overwrites existing keys, so a rebuild refreshes entries but
                        // does not remove keys that no longer have a row.
                        _cachedCardholderActivities[item.CardholderId] = item;                        
                    }
                }

                // Due time 3000 ms and period 0 make a single run; each check re-arms the timer
                // itself.
                if(_trackingTimer == null)
                {
                    _trackingTimer = new Timer(OnCheckForInactivity, null, 3000, 0);
                }
                else
                {
                    _trackingTimer.Change(3000, 0);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
        private async void OnCheckForInactivity(object state)
        {
            DateTime checkingDateTime = DateTime.UtcNow;
            // On the first run the threshold is measured from today's local midnight, converted to
            // UTC, instead of the current time. Starting at 14:00 local with a 30-day warning, the
            // cutoff is midnight 30 days back rather than 14:00.
            if (_initialStartup)
            {
                var x = DateTime.Now;
                var y = new DateTime(x.Year, x.Month, x.Day, 0, 0, 0);
                checkingDateTime = y.ToUniversalTime();
                _initialStartup = false;
            }
            // Uses the warning span when it is set, otherwise the expiry span. With warning 30
            // days and expiry 60 days, anything older than 30 days is passed on to
            // ProcessCardholderActivity, which decides which of the two applies.
            var compareDateTime = _warningTime.TotalSeconds > 0 ? checkingDateTime - _warningTime : checkingDateTime - _expiryTime;
            var activitydata = _cachedCardholderActivities.Where(x => !x.Value.Expired && x.Value.TimeStamped < compareDateTime && !x.Value.InactivityExempted).Select(x => x);
            foreach (var item in activitydata)
            {
                try
                {
                    // Each cardholder is handled inside its own try, so one failure is logged and
                    // the rest are still processed.
                    await ProcessCardholderActivity(item.Value, checkingDateTime);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Inactivity check failed for cardholder {CardholderId}", item.Value.CardholderId);
                }
            }
            var nextCheckingTime = TcUtility.GetTimeSpanForTomorrow();
            // Re-arms the one-shot timer for the span returned for tomorrow, so the scan runs
            // about once a day.
            _trackingTimer?.Change((int)nextCheckingTime.TotalMilliseconds, 0);
        }
        private async Task CreateOrUpdateCardholderActivity(quadavanDbContext dbContext, CardholderActivity entity)
        {
            ActivityInfo activityInfo = new ActivityInfo
            {
                Id = entity.Id,
                CardholderId = entity.CardholderId,
                TimeStamped = entity.TimeStamped,
                WarningRaised = entity.WarningRaised,
                Expired = false,
                InactivityExempted = false
            };
            // Only on initialisation is the cardholder checked for a usable credential and its
            // exemption flag read; other events cache as not expired and not exempt.
            if (entity.EventCode == EventCode.OP_USER_INITIALISED)
            {
                if (!await IsCardHolderActive(dbContext, entity.CardholderId))
                {
                    activityInfo.Expired = true;
                }
                activityInfo.InactivityExempted = await dbContext.CardHolders.Where(x => x.Id == entity.CardholderId).Select(x => x.InactivityExempted).FirstOrDefaultAsync() ?? false;
            }
            // A cardholder not yet cached gets a new row saved and then cached; the cached Expired
            // flag comes from activityInfo, not from the entity.
            if (!_cachedCardholderActivities.ContainsKey(entity.CardholderId))
            {
                await dbContext.CardholderActivities.AddAsync(entity);
                await dbContext.SaveChangesAsync();
                _cachedCardholderActivities[entity.CardholderId] = activityInfo;
            }
            else
            {
                switch (entity.EventCode)
                {
                    case EventCode.WARNING_EXPIRED:
                        {
                            await ExpireCardholderActivity(dbContext, _cachedCardholderActivities[entity.CardholderId].Id);
                            _cachedCardholderActivities[entity.CardholderId].Expired = true;
                            break;
                        }
                    case EventCode.WARNING_RAISED:
                        {
                            await UpdateCardholderWarningTime(dbContext, _cachedCardholderActivities[entity.CardholderId].Id, entity.TimeStamped);
                            _cachedCardholderActivities[entity.CardholderId].WarningRaised = entity.TimeStamped;
                            break;
                        }
                    default:
                        {
                            _cachedCardholderActivities[entity.CardholderId].TimeStamped = entity.TimeStamped;
                            _cachedCardholderActivities[entity.CardholderId].WarningRaised = entity.WarningRaised;
                            _cachedCardholderActivities[entity.CardholderId].Expired = entity.Expired;
                            // Reuses the cached row id so the update hits the existing row instead
                            // of inserting.
                            entity.Id = _cachedCardholderActivities[entity.CardholderId].Id;
                            await UpdateCardholderActivity(dbContext, entity);
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Returns true only when the cardholder is not deleted and has at least one non-deleted
        /// credential with Normal status.
        /// </summary>
        private async Task<bool> IsCardHolderActive(quadavanDbContext db, int cardholderId)
        {
            return await db.CardHolders
                .Join(
                    db.Credentials,
                    user => user.Id,
                    cred => cred.CardHolderId,
                    (user, cred) => new { user, cred }
                )
                .Where(h =>
                    h.user.Id == cardholderId &&
                    !h.user.IsDeleted &&
                    !h.cred.IsDeleted &&
                    h.cred.Status == CredentialStatus.Normal
                )
                .Select(h => h.user.Id)
                .AnyAsync();
        }
        private async Task ProcessCardholderActivity(ActivityInfo item, DateTime checkingDatetime)
        {
            var compareExpiryDatetime = checkingDatetime - _expiryTime;
            // Expiry is checked before the warning, so a cardholder past both thresholds gets only
            // the expiry event and a removal request.
            if (_expiryTime.TotalSeconds > 0 && item.TimeStamped < compareExpiryDatetime)
            {
                await RaiseEventAsync(item.CardholderId, EventCode.WARNING_EXPIRED);
                await CardHolderServiceClient.SendUserRequestAsync(item.CardholderId, ConfigCommand.Remove);
            }
            else
            {
                var compareWarningDatetime = checkingDatetime - _warningTime;
                if (_warningTime.TotalSeconds > 0 && item.TimeStamped < compareWarningDatetime)
                {
                    // A warning is raised only once; a stored warning time stops it from being
                    // raised again.
                    if (!item.WarningRaised.HasValue)
                    {
                        await RaiseEventAsync(item.CardholderId, EventCode.WARNING_RAISED);
                    }
                }
            }
        }
        private Task RaiseEventAsync(int cardholderId, EventCode eventCode, string reason = null)
        {
            // Builds a host device uid with index 0 and the cardholder id, then calls the
            // uid-based overload.
            var uid = UidHelper.BuildDeviceUid(DeviceType.Host, 0, cardholderId);
            return RaiseEventAsync(uid, eventCode, reason);
        }
    }
    // ActivityInfo: one copy, in EventActionService.cs.
}
