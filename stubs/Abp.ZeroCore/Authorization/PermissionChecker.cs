// Stand-in for the Abp.ZeroCore package (not served here): ABP's IPermissionChecker on stored grants.
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Runtime.Session;
using Abp.Threading;

namespace Abp.Authorization
{
    /// <summary>
    /// Answers ABP's permission checks for the session user (or a given user) through the user manager: user grants
    /// and prohibitions first, then the user's roles. Unknown permission names and anonymous callers are refused.
    /// </summary>
    public class PermissionChecker<TRole, TUser> : IPermissionChecker, ITransientDependency
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        private readonly AbpUserManager<TRole, TUser> _userManager;

        public IAbpSession AbpSession { get; set; }

        public PermissionChecker(AbpUserManager<TRole, TUser> userManager)
        {
            _userManager = userManager;
            AbpSession = NullAbpSession.Instance;
        }

        public virtual async Task<bool> IsGrantedAsync(string permissionName)
        {
            return AbpSession.UserId.HasValue && await IsGrantedAsync(AbpSession.ToUserIdentifier(), permissionName);
        }

        public virtual bool IsGranted(string permissionName)
        {
            return AsyncHelper.RunSync(() => IsGrantedAsync(permissionName));
        }

        public virtual async Task<bool> IsGrantedAsync(UserIdentifier user, string permissionName)
        {
            if (user == null)
            {
                return false;
            }

            return await _userManager.IsGrantedAsync(user.UserId, permissionName);
        }

        public virtual bool IsGranted(UserIdentifier user, string permissionName)
        {
            return AsyncHelper.RunSync(() => IsGrantedAsync(user, permissionName));
        }
    }
}
