/*
 * Checks permissions for this application's roles and users, leaving all of the logic to ABP's
 * PermissionChecker base.
 */
using Abp.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;

namespace quadavan.Authorization
{
    public class PermissionChecker : PermissionChecker<Role, User>
    {
        public PermissionChecker(UserManager userManager)
            : base(userManager)
        {
        }
    }
}
