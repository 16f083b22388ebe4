using Abp.Authorization.Roles;
using quadavan.Authorization.Users;

namespace quadavan.Authorization.Roles
{
    /// <summary>
    /// A role of the host or of a tenant (AbpRoles); its permissions are RolePermissionSetting rows.
    /// </summary>
    public class Role : AbpRole<User>
    {
        public Role()
        {
        }

        public Role(int? tenantId, string name, string displayName)
            : base(tenantId, name, displayName)
        {
        }
    }
}
