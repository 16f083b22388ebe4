/*
 * Once a day, deletes the session tenant's history log rows that are older than a configured
 * number of days, then raises an event recording how many rows went. A timer calls OnPurgeTimer,
 * which runs OnPurge. OnPurge computes the cutoff, runs the delete on a new database context, and
 * calls Audit only when rows were deleted.
 */
using Abp.Authorization;
using Abp.Configuration;
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.Runtime;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Abp.Configuration.Startup;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp;
using Abp.Runtime.Caching;
using Abp.Runtime.Session;
using quadavan.Authorization.Users;
using quadavan.Common;
using quadavan.Services;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Data.SqlClient;

namespace quadavan.Service
{
    // this is in sevice as a singleton and uses DbContext not repository
    public class HistoryPurgeManager : ISingletonDependency
    {
        private Timer _purgeTimer;
        private readonly SettingManager _settingsManager;

        private readonly IAbpSession _abpSession;

        public HistoryPurgeManager(SettingManager settingsManager, IAbpSession abpSession)
        {
            _settingsManager = settingsManager;
            _abpSession = abpSession;
            var period = new TimeSpan(1, 0, 0, 0);
            // The first purge runs one minute after construction, then every 24 hours. The field
            // holds the timer so it stays referenced for the singleton's life.
            _purgeTimer = new Timer(OnPurgeTimer, null, new TimeSpan(0, 0, 1, 0), period);
        }

        private async Task Audit(int noOfDeletedRecords, DateTime purgeTime)
        {

            EventCosInfo cosMessage = new EventCosInfo();
            // The cutoff is shown as a local day/month/year date, formatted with the en-AU
            // culture.
            string purgeTimeLocal = purgeTime.ToLocalTime().ToString("dd/MM/yyyy", new CultureInfo("en-AU"));
            // The event is attributed to the tenant, uid and name from the system device info.
            var dbDevice = await ServiceDistnHelper.GetSystemInfo();
            cosMessage.TenantId = dbDevice.TenantId;
            cosMessage.DeviceUid = dbDevice.DeviceUid;
            cosMessage.EventCode = EventCode.HistoryLogsDeleted;
            cosMessage.EventInfoData = new EventInfoData();
            cosMessage.EventInfoData.DeviceInfo = dbDevice.Name;
            cosMessage.EventInfoData.OtherInfo = $"deleted {noOfDeletedRecords} history records older than {purgeTimeLocal}";

            // Raise event
            await EventServiceClient.RaiseEventAsync(cosMessage, false);
        }

        /// <summary>
        /// Async void so it fits the timer callback; exceptions are caught and logged here since
        /// no caller observes them.
        /// </summary>
        private async void OnPurgeTimer(object o)
        {
            try
            {
                await OnPurge();
            }
            catch (Exception ex)
            {
                Abp.Logging.LogHelper.LogException(ex);
            }
        }

        public async Task OnPurge()
        {
            int retentionDays = _settingsManager.GetSettingValue<int>("App.TenantManagement.HistoryRetentionDays");

            // A setting of zero or less turns purging off.
            if (retentionDays > 0)
            {
                // With 30 days, rows whose CreationTime is earlier than the current UTC time minus
                // 30 days are deleted, and only for the session's tenant.
                var purgeTime = DateTime.UtcNow.Subtract(new TimeSpan(retentionDays, 0, 0, 0));
                using var dbContext = quadavanServiceDbContext.CreateDbContext();
                var sql = "delete from UmsHistoryLog where TenantId = @TenantId and CreationTime < @CreationTime";
                var parameters = new object[]
                {
                    new SqlParameter("@TenantId", _abpSession.GetTenantId()),
                    new SqlParameter("@CreationTime", purgeTime)
                };
                // The delete runs as parameterized raw SQL, and the call returns the number of
                // affected rows.
                int noOfDeletedRecords = await dbContext.Database.ExecuteSqlRawAsync(sql, parameters);
                await dbContext.SaveChangesAsync();

                // No event is raised when nothing was deleted.
                if (noOfDeletedRecords > 0)
                {
                    await Audit(noOfDeletedRecords, purgeTime);
                }
            }
        }
    }
}
