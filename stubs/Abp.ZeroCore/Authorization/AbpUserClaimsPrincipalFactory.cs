// Stand-in for the Abp.ZeroCore package (not served here): the claims of a signed-in user.
using System.Security.Claims;
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Runtime.Security;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace Abp.Authorization
{
    /// <summary>Identity's claims (user id, name, email, security stamp, roles) plus the tenant id claim that ABP's session reads.</summary>
    public class AbpUserClaimsPrincipalFactory<TUser, TRole> : UserClaimsPrincipalFactory<TUser, TRole>, ITransientDependency
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public AbpUserClaimsPrincipalFactory(
            AbpUserManager<TRole, TUser> userManager,
            AbpRoleManager<TRole, TUser> roleManager,
            IOptions<IdentityOptions> optionsAccessor,
            IUnitOfWorkManager unitOfWorkManager)
            : base(userManager, roleManager, optionsAccessor)
        {
            UnitOfWorkManager = unitOfWorkManager;
        }

        public override async Task<ClaimsPrincipal> CreateAsync(TUser user)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                ClaimsPrincipal principal;
                using (UnitOfWorkManager.Current.SetTenantId(user.TenantId))
                {
                    principal = await base.CreateAsync(user);
                }

                if (user.TenantId.HasValue)
                {
                    ((ClaimsIdentity)principal.Identity).AddClaim(new Claim(AbpClaimTypes.TenantId, user.TenantId.ToString()));
                }

                await uow.CompleteAsync();
                return principal;
            }
        }
    }
}
