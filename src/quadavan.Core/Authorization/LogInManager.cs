/*
 * Binds ABP's login manager to this application's Tenant, Role and User types. The constructor
 * passes its dependencies to AbpLogInManager unchanged, so all login behaviour comes from the base
 * class.
 */
using Abp.Authorization;
using Abp.Configuration.Startup;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.MultiTenancy;

namespace quadavan.Authorization
{
    public class LogInManager : AbpLogInManager<Tenant, Role, User>
    {
        public LogInManager(
            UserManager userManager,
            IMultiTenancyConfig multiTenancyConfig,
            IRepository<Tenant> tenantRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IUserClaimsPrincipalFactory<User> claimsPrincipalFactory)
            : base(userManager, multiTenancyConfig, tenantRepository, unitOfWorkManager, claimsPrincipalFactory)
        {
        }
    }
}
