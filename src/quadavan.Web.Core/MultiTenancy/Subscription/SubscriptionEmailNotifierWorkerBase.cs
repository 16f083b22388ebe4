/*
 * Runs a daily mail job whose recipients, subject and body come from a subclass. Each run opens
 * one unit of work, switches off the MayHaveTenant filter, asks the subclass for tenants, and
 * looks up each tenant's admin user by the standard admin user name. A tenant with no admin, or an
 * admin without an email address, is skipped. A failed mail is logged as a warning, and the loop
 * goes on with the next tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using quadavan.Authorization.Users;

namespace quadavan.MultiTenancy.Subscription
{
    /// <summary>
    /// Once a day: mails the admin user of each tenant that GetTenantsToNotify picks.
    /// </summary>
    public abstract class SubscriptionEmailNotifierWorkerBase : PeriodicBackgroundWorkerBase
    {
        /// <summary>
        /// 24 × 60 × 60 × 1000 = 86,400,000 ms, one day.
        /// </summary>
        private const int CheckPeriodAsMilliseconds = 24 * 60 * 60 * 1000;

        protected readonly IRepository<Tenant> TenantRepository;
        private readonly IRepository<User, long> _userRepository;
        private readonly ILordavoUserEmailer _userEmailer;

        protected SubscriptionEmailNotifierWorkerBase(
            AbpTimer timer,
            IRepository<Tenant> tenantRepository,
            IRepository<User, long> userRepository,
            ILordavoUserEmailer userEmailer) : base(timer)
        {
            TenantRepository = tenantRepository;
            _userRepository = userRepository;
            _userEmailer = userEmailer;

            Timer.Period = CheckPeriodAsMilliseconds;
            // The first run happens at startup rather than a full day later.
            Timer.RunOnStart = true;
        }

        protected abstract List<Tenant> GetTenantsToNotify();

        protected abstract string GetSubject(Tenant tenant);

        protected abstract string GetBody(Tenant tenant);

        protected override void DoWork()
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                // Lets users of every tenant be found whatever the session's tenant is, since the
                // admin lookup filters by TenantId itself.
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    foreach (var tenant in GetTenantsToNotify())
                    {
                        // FirstOrDefault: if several users match, only the first is mailed.
                        var admin = _userRepository.FirstOrDefault(u => u.TenantId == tenant.Id && u.UserName == AbpUserBase.AdminUserName);
                        if (admin == null || string.IsNullOrEmpty(admin.EmailAddress))
                        {
                            continue;
                        }

                        try
                        {
                            // Blocks the timer thread until the mail is sent; subject and body are
                            // built inside, so an exception from them is caught below too.
                            AsyncHelper.RunSync(() => _userEmailer.SendPlainEmailAsync(admin.EmailAddress, GetSubject(tenant), GetBody(tenant)));
                        }
                        catch (Exception e)
                        {
                            // Catching here keeps one tenant's failed mail from stopping the mails
                            // to the remaining tenants.
                            Logger.Warn($"Could not mail the admin of tenant {tenant.TenancyName}: {e.Message}", e);
                        }
                    }
                }

                uow.Complete();
            }
        }
    }
}
