/*
 * Once a day, and once at startup, loads every active tenant whose subscription end date has
 * passed and sets IsActive to false, logging each one. The change is saved when the unit of work
 * completes.
 */
using System;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using Abp.Timing;

namespace quadavan.MultiTenancy.Subscription
{
    /// <summary>
    /// Once a day: a tenant whose subscription (or trial) has ended is made inactive, so its users can no longer sign in.
    /// </summary>
    public class SubscriptionExpirationCheckWorker : PeriodicBackgroundWorkerBase, ISingletonDependency
    {
        private const int CheckPeriodAsMilliseconds = 24 * 60 * 60 * 1000;

        private readonly IRepository<Tenant> _tenantRepository;

        public SubscriptionExpirationCheckWorker(AbpTimer timer, IRepository<Tenant> tenantRepository) : base(timer)
        {
            _tenantRepository = tenantRepository;

            Timer.Period = CheckPeriodAsMilliseconds;
            Timer.RunOnStart = true;
        }

        protected override void DoWork()
        {
            // Clock.Now is converted to UTC so that it compares correctly with the stored UTC end
            // dates.
            var utcNow = Clock.Now.ToUniversalTime();

            using (var uow = UnitOfWorkManager.Begin())
            {
                // A tenant with no end date never matches, and an end date exactly equal to now
                // already counts as expired.
                var expiredTenants = _tenantRepository.GetAllList(t =>
                    t.IsActive && t.SubscriptionEndDateUtc != null && t.SubscriptionEndDateUtc <= utcNow);

                foreach (var tenant in expiredTenants)
                {
                    tenant.IsActive = false;
                    Logger.Info($"Subscription of tenant {tenant.TenancyName} ended on {tenant.SubscriptionEndDateUtc}: tenant made inactive");
                }

                // The IsActive changes are saved only here; leaving the block without completing
                // saves nothing.
                uow.Complete();
            }
        }
    }
}
