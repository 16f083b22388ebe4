using System.Collections.Generic;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Threading.Timers;
using Abp.Timing;
using quadavan.Authorization.Users;

namespace quadavan.MultiTenancy.Subscription
{
    /// <summary>
    /// Once a day: tells the admin of each tenant whose trial period is over, and so whose payment was not
    /// completed, that the subscription is not paid.
    /// </summary>
    public class SubscriptionPaymentNotCompletedEmailNotifierWorker : SubscriptionEmailNotifierWorkerBase, ISingletonDependency
    {
        public SubscriptionPaymentNotCompletedEmailNotifierWorker(
            AbpTimer timer,
            IRepository<Tenant> tenantRepository,
            IRepository<User, long> userRepository,
            ILordavoUserEmailer userEmailer) : base(timer, tenantRepository, userRepository, userEmailer)
        {
        }

        protected override List<Tenant> GetTenantsToNotify()
        {
            var utcNow = Clock.Now.ToUniversalTime();
            return TenantRepository.GetAllList(t =>
                t.IsInTrialPeriod && t.SubscriptionEndDateUtc != null && t.SubscriptionEndDateUtc <= utcNow);
        }

        protected override string GetSubject(Tenant tenant) => "Your subscription payment is not completed";

        protected override string GetBody(Tenant tenant) =>
            $"The trial period of {tenant.Name} ended on {tenant.SubscriptionEndDateUtc:yyyy-MM-dd} (UTC) and no payment was completed.";
    }
}
