/*
 * Binds ABP's sign-in manager to the application's Tenant, Role and User types and passes every
 * dependency to the base class unchanged.
 */
using Abp.Authorization;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.MultiTenancy;

namespace quadavan.Identity
{
    /// <summary>
    /// It takes the application's own UserManager and UserClaimsPrincipalFactory, so sign-in runs
    /// through those classes; SecurityStampValidator and IdentityRegistrar both use this type.
    /// </summary>
    public class SignInManager : AbpSignInManager<Tenant, Role, User>
    {
        public SignInManager(
            UserManager userManager,
            IHttpContextAccessor contextAccessor,
            UserClaimsPrincipalFactory claimsFactory,
            IOptions<IdentityOptions> optionsAccessor,
            ILogger<SignInManager<User>> logger,
            IUnitOfWorkManager unitOfWorkManager,
            IAuthenticationSchemeProvider schemes,
            IUserConfirmation<User> confirmation)
            : base(userManager, contextAccessor, claimsFactory, optionsAccessor, logger, unitOfWorkManager, schemes, confirmation)
        {
        }
    }
}
