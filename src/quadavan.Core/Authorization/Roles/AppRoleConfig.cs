using Abp.MultiTenancy;
using Abp.Zero.Configuration;

namespace quadavan.Authorization.Roles
{
    public static class AppRoleConfig
    {
        /// <summary>
        /// The admin roles of the host and of each tenant have every permission that is not prohibited for them;
        /// the tenants' User role has only what is granted to it.
        /// </summary>
        public static void Configure(IRoleManagementConfig roleManagementConfig)
        {
            roleManagementConfig.StaticRoles.Add(
                new StaticRoleDefinition(
                    StaticRoleNames.Host.Admin,
                    MultiTenancySides.Host,
                    grantAllPermissionsByDefault: true)
                );

            roleManagementConfig.StaticRoles.Add(
                new StaticRoleDefinition(
                    StaticRoleNames.Tenants.Admin,
                    MultiTenancySides.Tenant,
                    grantAllPermissionsByDefault: true)
                );

            roleManagementConfig.StaticRoles.Add(
                new StaticRoleDefinition(
                    StaticRoleNames.Tenants.User,
                    MultiTenancySides.Tenant)
                );
        }
    }
}
