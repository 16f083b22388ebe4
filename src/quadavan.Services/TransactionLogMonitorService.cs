/*
 * Runs two timed database maintenance jobs. One timer fires at start and then hourly: it reads
 * tenant size settings, asks TransactionLogHelper to shrink the transaction log when needed, and
 * raises an operator audit event when a shrink happened. The other timer fires first at the next
 * 02:00 local time and then daily, deleting audit log rows older than the newest 10,000 in
 * batches. RunAsync only starts the timers, and the fields keep them referenced.
 */
using Abp.Domain.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace quadavan.Services
{
    public class TransactionLogMonitorService : ITransactionLogMonitorService
    {
        private readonly ILogger _logger;
        private Timer _monitorTimer;
        private Timer _auditCleanupTimer;
        private readonly TimeSpan _checkInterval = TimeSpan.FromHours(1);
        private readonly TimeSpan _auditCleanupInterval = TimeSpan.FromDays(1);

        public TransactionLogMonitorService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Example: at 01:30 the first cleanup is due in 30 minutes, today at 02:00. At 02:15 or
        /// 14:00 it moves to 02:00 the next day, 23 h 45 min or 12 h ahead.
        /// </summary>
        public Task RunAsync()
        {
            _monitorTimer = new Timer(OnTimer, null, TimeSpan.Zero, _checkInterval);

            var now = DateTime.Now;
            var nextCheck = now.Date.AddDays(1).AddHours(2);
            if (now.Hour < 2)
            {
                nextCheck = now.Date.AddHours(2);
            }

            var dueTime = nextCheck - now;
            _auditCleanupTimer = new Timer(OnAuditCleanupTimer, null, dueTime, _auditCleanupInterval);

            return Task.CompletedTask;
        }

        /// <summary>
        /// These async void handlers catch everything, since an exception escaping one would be
        /// raised on the thread pool rather than returned to any caller.
        /// </summary>
        private async void OnTimer(object state)
        {
            try
            {
                await CheckAndShrinkTransactionLog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Transaction log monitor failed");
            }
        }

        private async void OnAuditCleanupTimer(object state)
        {
            try
            {
                await CleanupAuditLogs();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Audit log cleanup failed");
            }
        }

        /// <summary>
        /// Opens the context's connection and reuses one command for both settings reads and for
        /// the helper.
        /// </summary>
        private async Task CheckAndShrinkTransactionLog()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var connection = db.Database.GetDbConnection();
                await connection.OpenAsync();

                using (var command = connection.CreateCommand())
                {
                    var settings = await GetTransactionLogSettings(command);
                    int triggerSize = settings.triggerSize;
                    int targetSize = settings.targetSize;

                    // Clamps the trigger to at least 1 and the target to at most the trigger, so
                    // settings of trigger 3 and target 5 become 3 and 3.
                    if (triggerSize < 1)
                        triggerSize = 1;

                    if (targetSize > triggerSize)
                        targetSize = triggerSize;

                    var result = await TransactionLogHelper.CheckAndShrinkIfNeeded(command, connection.Database, triggerSize, targetSize);

                    if (result.shrunk)
                    {
                        _logger.LogInformation($"Transaction log shrunk from {result.currentSizeMB}MB to {result.targetSizeMB}MB");

                        // Reported with operator id 0.
                        await RaiseTransactionLogShrinkAuditAsync(0, result.currentSizeMB, result.targetSizeMB);
                    }
                }
            }
        }

        /// <summary>
        /// Each value comes from the row with the lowest non-null TenantId. A missing, non-integer
        /// or non-positive value falls back to 10 for the trigger and 4 for the target, so "0" or
        /// "abc" gives 10.
        /// </summary>
        private async Task<(int triggerSize, int targetSize)> GetTransactionLogSettings(DbCommand command)
        {
            command.CommandText = "SELECT TOP 1 Value FROM AbpSettings WHERE Name = 'App.TenantManagement.TransactionLogTriggerSizeInGB' AND TenantId IS NOT NULL ORDER BY TenantId";
            var triggerResult = await command.ExecuteScalarAsync();
            int triggerSize = triggerResult != null && int.TryParse(triggerResult.ToString(), out int a) && a > 0 ? a : 10;

            command.CommandText = "SELECT TOP 1 Value FROM AbpSettings WHERE Name = 'App.TenantManagement.TransactionLogTargetSizeInGB' AND TenantId IS NOT NULL ORDER BY TenantId";
            var targetResult = await command.ExecuteScalarAsync();
            int targetSize = targetResult != null && int.TryParse(targetResult.ToString(), out int s) && s > 0 ? s : 4;

            return (triggerSize, targetSize);
        }

        /// <summary>
        /// Builds a DBTransaction event for the DaemonService uid with numbers 0 and 0, marked as
        /// Update, and sends it through RaiseOperatorDbEventAsync rather than the event queue.
        /// </summary>
        private async Task RaiseTransactionLogShrinkAuditAsync(int operatorId, int oldSizeMB, int newSizeMB)
        {
            var eventCosInfo = new EventCosInfo
            {

                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.DaemonService, 0, 0),
                OperatorId = operatorId,
                EventCode = EventCode.DBTransaction,
                EventInfoData = new EventInfoData
                {
                    ControllerInfo = DbActionType.Update.ToString(),
                    OtherInfo = $"Transaction log shrunk from {oldSizeMB}MB to {newSizeMB}MB by monitor service"
                }
            };

            await EventServiceClient.RaiseOperatorDbEventAsync(eventCosInfo);
        }

        private async Task CleanupAuditLogs()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var connection = db.Database.GetDbConnection();
                await connection.OpenAsync();

                using (var command = connection.CreateCommand())
                {
                    // The threshold is the smallest Id among the 10,000 highest, so every row
                    // below it is older than the rows kept.
                    command.CommandText = @"
                SELECT MIN(Id) FROM (
                    SELECT TOP 10000 Id
                    FROM AbpAuditLogs
                    ORDER BY Id DESC
                ) AS Keep";

                    var thresholdResult = await command.ExecuteScalarAsync();

                    // MIN over an empty table yields NULL, read back as DBNull.Value. With fewer
                    // than 10,000 rows the threshold is the lowest Id, so nothing lies below it
                    // and the loop stops after one empty batch.
                    if (thresholdResult == null || thresholdResult == DBNull.Value)
                    {
                        _logger.LogInformation("Audit log cleanup: Less than 10000 records, nothing to delete");
                        return;
                    }

                    long threshold = Convert.ToInt64(thresholdResult);

                    // The parameter is added once, and the same command is reused, so the count
                    // and every delete batch use it.
                    var thresholdParameter = command.CreateParameter();
                    thresholdParameter.ParameterName = "@Threshold";
                    thresholdParameter.Value = threshold;
                    command.Parameters.Add(thresholdParameter);

                    command.CommandText = "SELECT COUNT(*) FROM AbpAuditLogs WHERE Id < @Threshold";
                    var countResult = await command.ExecuteScalarAsync();
                    long totalToDelete = Convert.ToInt64(countResult);

                    _logger.LogInformation($"Audit log cleanup: Threshold Id = {threshold}, deleting {totalToDelete} records below this");

                    long totalDeleted = 0;
                    int batchCount = 0;

                    // Deletes 10,000 rows per statement with a 100 ms pause between batches,
                    // stopping on a batch that removes nothing; that batch is still counted.
                    // Example: 25,000 rows delete as 10,000, 10,000, 5,000 and 0, giving four
                    // batches.
                    while (true)
                    {
                        command.CommandText = "DELETE TOP (10000) FROM AbpAuditLogs WHERE Id < @Threshold";
                        int rowsDeleted = await command.ExecuteNonQueryAsync();
                        totalDeleted += rowsDeleted;
                        batchCount++;

                        if (rowsDeleted == 0)
                            break;

                        // Progress is logged every tenth batch.
                        if (batchCount % 10 == 0)
                        {
                            _logger.LogInformation($"Audit log cleanup: Batch {batchCount}, deleted {totalDeleted} rows out of {totalToDelete} so far...");
                        }

                        await Task.Delay(100);
                    }

                    _logger.LogInformation($"Audit log cleanup completed. Total batches: {batchCount}, rows deleted: {totalDeleted}");
                }

            }
        }


    }
}
