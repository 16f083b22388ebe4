/*
 * A timer set to 24 hours and to fire at start-up calls DoWork, which computes a cut-off date and
 * deletes the older audit logs in one unit of work with the tenant filter off.
 */
using System;
using Abp.Auditing;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using Abp.Timing;
using quadavan.Configuration;

namespace quadavan.Auditing
{
    /// <summary>
    /// Deletes the audit logs (of the host and every tenant) older than App:AuditLog:RetentionDays, once a day.
    /// Enabled by App:AuditLog:AutoDeleteExpiredLogs:IsEnabled.
    /// </summary>
    public class ExpiredAuditLogDeleterWorker : PeriodicBackgroundWorkerBase, ISingletonDependency
    {
        private const int CheckPeriodAsMilliseconds = 24 * 60 * 60 * 1000;

        private readonly IRepository<AuditLog, long> _auditLogRepository;
        private readonly int _retentionDays;

        public bool IsEnabled { get; }

        public ExpiredAuditLogDeleterWorker(
            AbpTimer timer,
            IRepository<AuditLog, long> auditLogRepository,
            IAppConfigurationAccessor configurationAccessor) : base(timer)
        {
            _auditLogRepository = auditLogRepository;

            Timer.Period = CheckPeriodAsMilliseconds;
            Timer.RunOnStart = true;

            // A missing or unparseable value counts as false.
            IsEnabled = bool.TryParse(configurationAccessor.Configuration["App:AuditLog:AutoDeleteExpiredLogs:IsEnabled"], out var isEnabled) && isEnabled;
            // A missing or non-integer value gives 90 days.
            _retentionDays = int.TryParse(configurationAccessor.Configuration["App:AuditLog:RetentionDays"], out var days) ? days : 90;
        }

        protected override void DoWork()
        {
            // With 30 retention days and now at 10:00, every log executed before 10:00 thirty days
            // ago goes; a log at exactly the cut-off stays.
            var expireDate = Clock.Now.AddDays(-_retentionDays);

            using (var uow = UnitOfWorkManager.Begin())
            {
                // Without this the MayHaveTenant filter would limit the delete to the current
                // tenant's or host's rows.
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    _auditLogRepository.Delete(l => l.ExecutionTime < expireDate);
                }

                // Complete commits the delete; leaving the unit without it discards the change.
                uow.Complete();
            }
        }
    }
}
