/*
 * Binds ABP's security stamp validator to the application's Tenant, Role and User types and to
 * this application's SignInManager. Every dependency goes to the base class unchanged, and the
 * class adds no behaviour.
 */
using Abp.Authorization;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.MultiTenancy;

namespace quadavan.Identity
{
    public class SecurityStampValidator : AbpSecurityStampValidator<Tenant, Role, User>
    {
        public SecurityStampValidator(
            IOptions<SecurityStampValidatorOptions> options,
            SignInManager signInManager,
            ILoggerFactory loggerFactory,
            IUnitOfWorkManager unitOfWorkManager)
            : base(options, signInManager, loggerFactory, unitOfWorkManager)
        {
        }
    }
}
