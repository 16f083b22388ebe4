/*
 * Builds the claims principal of a signed-in User and its Role data through ABP's factory, which
 * reads users and roles inside a unit of work.
 */
using Abp.Authorization;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using quadavan.Authorization.Roles;

namespace quadavan.Authorization.Users
{
    public class UserClaimsPrincipalFactory : AbpUserClaimsPrincipalFactory<User, Role>
    {
        public UserClaimsPrincipalFactory(
            UserManager userManager,
            RoleManager roleManager,
            IOptions<IdentityOptions> optionsAccessor,
            IUnitOfWorkManager unitOfWorkManager)
            : base(userManager, roleManager, optionsAccessor, unitOfWorkManager)
        {
        }
    }
}
