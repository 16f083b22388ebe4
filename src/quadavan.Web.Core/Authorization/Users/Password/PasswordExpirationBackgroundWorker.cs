using System;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using Abp.Timing;
using quadavan.Configuration;

namespace quadavan.Authorization.Users.Password
{
    /// <summary>
    /// Once a day: the active users (of the host and every tenant) whose record has not changed for
    /// App:PasswordExpiration:DayCount days must change their password at the next sign-in. 0 or no value: passwords
    /// do not expire. The users have no password-change date, so the last change of the user record stands for it.
    /// </summary>
    public class PasswordExpirationBackgroundWorker : PeriodicBackgroundWorkerBase, ISingletonDependency
    {
        private const int CheckPeriodAsMilliseconds = 24 * 60 * 60 * 1000;

        private readonly IRepository<User, long> _userRepository;
        private readonly int _expirationDayCount;

        public PasswordExpirationBackgroundWorker(
            AbpTimer timer,
            IRepository<User, long> userRepository,
            IAppConfigurationAccessor configurationAccessor) : base(timer)
        {
            _userRepository = userRepository;
            _expirationDayCount = int.TryParse(configurationAccessor.Configuration["App:PasswordExpiration:DayCount"], out var days) ? days : 0;

            Timer.Period = CheckPeriodAsMilliseconds;
            Timer.RunOnStart = true;
        }

        protected override void DoWork()
        {
            if (_expirationDayCount <= 0)
            {
                return;
            }

            var expireDate = Clock.Now.AddDays(-_expirationDayCount);

            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var users = _userRepository.GetAllList(u =>
                        u.IsActive && !u.ShouldChangePasswordOnNextLogin && (u.LastModificationTime ?? u.CreationTime) < expireDate);

                    foreach (var user in users)
                    {
                        user.ShouldChangePasswordOnNextLogin = true;
                    }
                }

                uow.Complete();
            }
        }
    }
}
