/*
 * Picks, for the base worker's daily mail, the active tenants whose subscription ends after now
 * and no later than seven days from now. It supplies a fixed subject and a body with the end date.
 */
using System.Collections.Generic;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Threading.Timers;
using Abp.Timing;
using quadavan.Authorization.Users;

namespace quadavan.MultiTenancy.Subscription
{
    /// <summary>
    /// Once a day: tells the admin of each active tenant whose subscription ends within the next NotifyDayCount days.
    /// </summary>
    public class SubscriptionExpireEmailNotifierWorker : SubscriptionEmailNotifierWorkerBase, ISingletonDependency
    {
        /// <summary>
        /// Width of the warning window in days.
        /// </summary>
        private const int NotifyDayCount = 7;

        public SubscriptionExpireEmailNotifierWorker(
            AbpTimer timer,
            IRepository<Tenant> tenantRepository,
            IRepository<User, long> userRepository,
            ILordavoUserEmailer userEmailer) : base(timer, tenantRepository, userRepository, userEmailer)
        {
        }

        protected override List<Tenant> GetTenantsToNotify()
        {
            var utcNow = Clock.Now.ToUniversalTime();
            // Window is (now, now + 7 days]: a tenant ending in 3 days matches on each daily run
            // until its end date passes, so its admin gets a mail each day.
            var notifyUntil = utcNow.AddDays(NotifyDayCount);
            return TenantRepository.GetAllList(t =>
                t.IsActive && t.SubscriptionEndDateUtc != null && t.SubscriptionEndDateUtc > utcNow && t.SubscriptionEndDateUtc <= notifyUntil);
        }

        protected override string GetSubject(Tenant tenant) => "Your subscription is about to expire";

        protected override string GetBody(Tenant tenant) =>
            $"The subscription of {tenant.Name} ends on {tenant.SubscriptionEndDateUtc:yyyy-MM-dd} (UTC). Please renew it to keep using the system.";
    }
}
