/*
 * Role manager for the application's Role and User types. The constructor forwards the Identity
 * services, the permission manager, the static-role configuration that AppRoleConfig fills, and
 * the role permission repository to AbpRoleManager, which holds all the behaviour.
 */
using System.Collections.Generic;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Zero.Configuration;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;

namespace quadavan.Authorization.Roles
{
    public class RoleManager : AbpRoleManager<Role, User>
    {
        /// <summary>
        /// Takes the concrete RoleStore rather than a generic role store, so the container must
        /// resolve RoleStore itself.
        /// </summary>
        public RoleManager(
            RoleStore store,
            IEnumerable<IRoleValidator<Role>> roleValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            ILogger<RoleManager<Role>> logger,
            IPermissionManager permissionManager,
            IRoleManagementConfig roleManagementConfig,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<RolePermissionSetting, long> rolePermissionRepository)
            : base(
                store,
                roleValidators,
                keyNormalizer,
                errors,
                logger,
                permissionManager,
                roleManagementConfig,
                unitOfWorkManager,
                rolePermissionRepository)
        {
        }
    }
}
