// Stand-in for the Abp.ZeroCore package (not served here): Identity's sign-in manager for ABP users.
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Abp.Authorization
{
    /// <summary>Identity's SignInManager; an inactive user can not sign in.</summary>
    public class AbpSignInManager<TTenant, TRole, TUser> : SignInManager<TUser>
        where TTenant : AbpTenant<TUser>
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public AbpSignInManager(
            AbpUserManager<TRole, TUser> userManager,
            IHttpContextAccessor contextAccessor,
            AbpUserClaimsPrincipalFactory<TUser, TRole> claimsFactory,
            IOptions<IdentityOptions> optionsAccessor,
            ILogger<SignInManager<TUser>> logger,
            IUnitOfWorkManager unitOfWorkManager,
            IAuthenticationSchemeProvider schemes,
            IUserConfirmation<TUser> confirmation)
            : base(userManager, contextAccessor, claimsFactory, optionsAccessor, logger, schemes, confirmation)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }

        public override async Task<bool> CanSignInAsync(TUser user)
        {
            return user.IsActive && await base.CanSignInAsync(user);
        }
    }

    /// <summary>Identity's security stamp check of a cookie, run in a unit of work of the user's tenant.</summary>
    public class AbpSecurityStampValidator<TTenant, TRole, TUser> : SecurityStampValidator<TUser>
        where TTenant : AbpTenant<TUser>
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public AbpSecurityStampValidator(
            IOptions<SecurityStampValidatorOptions> options,
            AbpSignInManager<TTenant, TRole, TUser> signInManager,
            ILoggerFactory loggerFactory,
            IUnitOfWorkManager unitOfWorkManager)
            : base(options, signInManager, loggerFactory)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }

        public override async Task ValidateAsync(Microsoft.AspNetCore.Authentication.Cookies.CookieValidatePrincipalContext context)
        {
            var tenantIdClaim = context.Principal?.FindFirst(Abp.Runtime.Security.AbpClaimTypes.TenantId)?.Value;
            int? tenantId = int.TryParse(tenantIdClaim, out var id) ? id : null;
            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    await base.ValidateAsync(context);
                }

                await uow.CompleteAsync();
            }
        }
    }
}
