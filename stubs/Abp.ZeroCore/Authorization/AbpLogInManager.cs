// Stand-in for the Abp.ZeroCore package (not served here): the login check.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Identity;

namespace Abp.Authorization
{
    /// <summary>
    /// Checks a login: the tenant (by tenancy name; the default tenant when multi-tenancy is off), the user (by name or
    /// email in that tenant), lockout, the password (through Identity's password hasher; failures count towards
    /// lockout), and the active flag; on success returns the user's ClaimsIdentity.
    /// </summary>
    public class AbpLogInManager<TTenant, TRole, TUser> : ITransientDependency
        where TTenant : AbpTenant<TUser>
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        protected AbpUserManager<TRole, TUser> UserManager { get; }

        protected IMultiTenancyConfig MultiTenancyConfig { get; }

        protected IRepository<TTenant> TenantRepository { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IUserClaimsPrincipalFactory<TUser> ClaimsPrincipalFactory { get; }

        public AbpLogInManager(
            AbpUserManager<TRole, TUser> userManager,
            IMultiTenancyConfig multiTenancyConfig,
            IRepository<TTenant> tenantRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IUserClaimsPrincipalFactory<TUser> claimsPrincipalFactory)
        {
            UserManager = userManager;
            MultiTenancyConfig = multiTenancyConfig;
            TenantRepository = tenantRepository;
            UnitOfWorkManager = unitOfWorkManager;
            ClaimsPrincipalFactory = claimsPrincipalFactory;
        }

        /// <summary>
        /// This stub records no login attempt and does not check whether the email address or phone
        /// number is confirmed, unlike ABP's login manager, so UserEmailIsNotConfirmed and
        /// UserPhoneNumberIsNotConfirmed never come from here.
        /// </summary>
        public virtual async Task<AbpLoginResult<TTenant, TUser>> LoginAsync(string userNameOrEmailAddress, string plainPassword, string tenancyName = null, bool shouldLockout = true)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                var result = await LoginAsyncInternal(userNameOrEmailAddress, plainPassword, tenancyName, shouldLockout);
                await uow.CompleteAsync();
                return result;
            }
        }

        protected virtual async Task<AbpLoginResult<TTenant, TUser>> LoginAsyncInternal(string userNameOrEmailAddress, string plainPassword, string tenancyName, bool shouldLockout)
        {
            if (string.IsNullOrEmpty(userNameOrEmailAddress))
            {
                throw new ArgumentNullException(nameof(userNameOrEmailAddress));
            }

            if (string.IsNullOrEmpty(plainPassword))
            {
                throw new ArgumentNullException(nameof(plainPassword));
            }

            TTenant tenant = null;
            using (UnitOfWorkManager.Current.SetTenantId(null))
            {
                if (!MultiTenancyConfig.IsEnabled)
                {
                    tenant = await TenantRepository.FirstOrDefaultAsync(MultiTenancyConsts.DefaultTenantId);
                }
                else if (!string.IsNullOrWhiteSpace(tenancyName))
                {
                    tenant = await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);
                    if (tenant == null)
                    {
                        return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidTenancyName);
                    }
                }

                if (tenant != null && !tenant.IsActive)
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.TenantIsNotActive, tenant);
                }
            }

            var tenantId = tenant?.Id;
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var user = await UserManager.FindByNameOrEmailAsync(tenantId, userNameOrEmailAddress);
                if (user == null)
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidUserNameOrEmailAddress, tenant);
                }

                if (await UserManager.IsLockedOutAsync(user))
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.LockedOut, tenant, user);
                }

                if (!await UserManager.CheckPasswordAsync(user, plainPassword))
                {
                    if (shouldLockout)
                    {
                        await UserManager.AccessFailedAsync(user);
                        if (await UserManager.IsLockedOutAsync(user))
                        {
                            return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.LockedOut, tenant, user);
                        }
                    }

                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidPassword, tenant, user);
                }

                if (user.AccessFailedCount > 0)
                {
                    await UserManager.ResetAccessFailedCountAsync(user);
                }

                if (!user.IsActive)
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.UserIsNotActive, tenant, user);
                }

                var principal = await ClaimsPrincipalFactory.CreateAsync(user);
                return new AbpLoginResult<TTenant, TUser>(tenant, user, principal.Identity as ClaimsIdentity);
            }
        }
    }
}
