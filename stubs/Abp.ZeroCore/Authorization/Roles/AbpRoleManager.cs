// Stand-in for the Abp.ZeroCore package (not served here): the role manager, with the permissions of roles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.Zero.Configuration;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace Abp.Authorization.Roles
{
    /// <summary>
    /// Manages roles through ASP.NET Core Identity. A role has a permission when AbpPermissions holds a granted
    /// RolePermissionSetting for it; a prohibiting row (IsGranted false) takes it away; without a row a static role
    /// has what its StaticRoleDefinition grants by default, and any other role has nothing.
    /// </summary>
    public class AbpRoleManager<TRole, TUser> : RoleManager<TRole>, IDomainService
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        public IAbpSession AbpSession { get; set; }

        protected AbpRoleStore<TRole, TUser> AbpStore { get; }

        protected IPermissionManager PermissionManager { get; }

        protected IRoleManagementConfig RoleManagementConfig { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IRepository<RolePermissionSetting, long> RolePermissionRepository { get; }

        public AbpRoleManager(
            AbpRoleStore<TRole, TUser> store,
            IEnumerable<IRoleValidator<TRole>> roleValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            ILogger<RoleManager<TRole>> logger,
            IPermissionManager permissionManager,
            IRoleManagementConfig roleManagementConfig,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<RolePermissionSetting, long> rolePermissionRepository)
            : base(store, roleValidators, keyNormalizer, errors, logger)
        {
            AbpStore = store;
            PermissionManager = permissionManager;
            RoleManagementConfig = roleManagementConfig;
            UnitOfWorkManager = unitOfWorkManager;
            RolePermissionRepository = rolePermissionRepository;
            AbpSession = NullAbpSession.Instance;
        }

        public override async Task<IdentityResult> CreateAsync(TRole role)
        {
            if (!role.TenantId.HasValue && AbpSession.TenantId.HasValue)
            {
                role.TenantId = AbpSession.TenantId;
            }

            var duplicate = await CheckDuplicateRoleNameAsync(role.Id, role.Name, role.DisplayName);
            if (!duplicate.Succeeded)
            {
                return duplicate;
            }

            return await base.CreateAsync(role);
        }

        public override async Task<IdentityResult> UpdateAsync(TRole role)
        {
            var duplicate = await CheckDuplicateRoleNameAsync(role.Id, role.Name, role.DisplayName);
            if (!duplicate.Succeeded)
            {
                return duplicate;
            }

            return await base.UpdateAsync(role);
        }

        public virtual async Task<IdentityResult> CheckDuplicateRoleNameAsync(int? expectedRoleId, string name, string displayName)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                var byName = await AbpStore.RoleRepository.FirstOrDefaultAsync(r => r.Name == name);
                var byDisplayName = await AbpStore.RoleRepository.FirstOrDefaultAsync(r => r.DisplayName == displayName);
                await uow.CompleteAsync();

                if (byName != null && byName.Id != expectedRoleId)
                {
                    // Error texts here are fixed English strings, unlike ABP's role manager, which
                    // builds them from localized resources.
                    return IdentityResult.Failed(new IdentityError { Code = "DuplicateRoleName", Description = $"Role name {name} is already taken." });
                }

                if (byDisplayName != null && byDisplayName.Id != expectedRoleId)
                {
                    return IdentityResult.Failed(new IdentityError { Code = "DuplicateRoleDisplayName", Description = $"Role display name {displayName} is already taken." });
                }

                return IdentityResult.Success;
            }
        }

        public virtual async Task<TRole> GetRoleByIdAsync(int roleId)
        {
            return await FindByIdAsync(roleId.ToString()) ?? throw new AbpException("There is no role with id: " + roleId);
        }

        public virtual async Task<TRole> GetRoleByNameAsync(string roleName)
        {
            return await FindByNameAsync(roleName) ?? throw new AbpException("There is no role with name: " + roleName);
        }

        /// <summary>Creates the static roles of the tenant side for a new tenant.</summary>
        public virtual async Task CreateStaticRoles(int tenantId)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    foreach (var definition in RoleManagementConfig.StaticRoles.Where(r => r.Side == MultiTenancySides.Tenant))
                    {
                        var role = new TRole
                        {
                            TenantId = tenantId,
                            Name = definition.RoleName,
                            DisplayName = definition.RoleDisplayName,
                            IsStatic = true
                        };
                        role.SetNormalizedName();
                        (await CreateAsync(role)).CheckErrors();
                    }
                }

                await uow.CompleteAsync();
            }
        }

        public virtual StaticRoleDefinition GetStaticRoleDefinitionOrNull(AbpRoleBase role)
        {
            if (!role.IsStatic)
            {
                return null;
            }

            var side = role.TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            return RoleManagementConfig.StaticRoles.FirstOrDefault(r => r.RoleName == role.Name && r.Side == side);
        }

        // Permissions

        public virtual async Task<bool> IsGrantedAsync(string roleName, string permissionName)
        {
            var role = await GetRoleByNameAsync(roleName);
            return await IsGrantedAsync(role.Id, PermissionManager.GetPermission(permissionName));
        }

        public virtual async Task<bool> IsGrantedAsync(int roleId, string permissionName)
        {
            return await IsGrantedAsync(roleId, PermissionManager.GetPermission(permissionName));
        }

        public virtual Task<bool> IsGrantedAsync(TRole role, Permission permission)
        {
            return IsGrantedAsync(role.Id, permission);
        }

        /// <summary>
        /// Reads the role and its permission rows from the repositories on each call, unlike ABP,
        /// which serves role permissions from a cache. A missing role gives false here, where ABP
        /// throws an AbpException.
        /// </summary>
        public virtual async Task<bool> IsGrantedAsync(int roleId, Permission permission)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                bool result;
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var role = await AbpStore.RoleRepository.FirstOrDefaultAsync(roleId);
                    result = role != null && IsGranted(role, permission, await GetPermissionSettingsAsync(roleId));
                }

                await uow.CompleteAsync();
                return result;
            }
        }

        public virtual async Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(int roleId)
        {
            return await GetGrantedPermissionsAsync(await GetRoleByIdAsync(roleId));
        }

        public virtual async Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(TRole role)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                List<Permission> granted;
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var settings = await GetPermissionSettingsAsync(role.Id);
                    granted = PermissionManager.GetAllPermissions(false).Where(p => IsGranted(role, p, settings)).ToList();
                }

                await uow.CompleteAsync();
                return granted;
            }
        }

        /// <summary>Leaves the role with exactly the given permissions.</summary>
        public virtual async Task SetGrantedPermissionsAsync(TRole role, IEnumerable<Permission> permissions)
        {
            var wanted = permissions.Select(p => p.Name).ToHashSet();
            var current = (await GetGrantedPermissionsAsync(role)).Select(p => p.Name).ToHashSet();
            foreach (var permission in PermissionManager.GetAllPermissions(false))
            {
                if (wanted.Contains(permission.Name) && !current.Contains(permission.Name))
                {
                    await GrantPermissionAsync(role, permission);
                }
                else if (!wanted.Contains(permission.Name) && current.Contains(permission.Name))
                {
                    await ProhibitPermissionAsync(role, permission);
                }
            }
        }

        public virtual async Task GrantPermissionAsync(TRole role, Permission permission)
        {
            await SetPermissionAsync(role, permission, true);
        }

        public virtual async Task ProhibitPermissionAsync(TRole role, Permission permission)
        {
            await SetPermissionAsync(role, permission, false);
        }

        public virtual async Task ResetAllPermissionsAsync(TRole role)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    await RolePermissionRepository.DeleteAsync(p => p.RoleId == role.Id);
                    await UnitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
            }
        }

        /// <summary>Stores a row only where the wanted state differs from the role's default.</summary>
        protected virtual async Task SetPermissionAsync(TRole role, Permission permission, bool isGranted)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    await RolePermissionRepository.DeleteAsync(p => p.RoleId == role.Id && p.Name == permission.Name);
                    var byDefault = GetStaticRoleDefinitionOrNull(role)?.IsGrantedByDefault(permission) ?? false;
                    if (byDefault != isGranted)
                    {
                        await RolePermissionRepository.InsertAsync(new RolePermissionSetting
                        {
                            TenantId = role.TenantId,
                            RoleId = role.Id,
                            Name = permission.Name,
                            IsGranted = isGranted
                        });
                    }

                    await UnitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
            }
        }

        protected virtual async Task<Dictionary<string, bool>> GetPermissionSettingsAsync(int roleId)
        {
            var settings = await RolePermissionRepository.GetAllListAsync(p => p.RoleId == roleId);
            var result = new Dictionary<string, bool>();
            foreach (var setting in settings)
            {
                // A prohibition wins over a grant of the same name.
                result[setting.Name] = result.TryGetValue(setting.Name, out var granted) ? granted && setting.IsGranted : setting.IsGranted;
            }

            return result;
        }

        protected virtual bool IsGranted(TRole role, Permission permission, Dictionary<string, bool> settings)
        {
            var side = role.TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            if (!permission.MultiTenancySides.HasFlag(side))
            {
                return false;
            }

            if (settings.TryGetValue(permission.Name, out var isGranted))
            {
                return isGranted;
            }

            return GetStaticRoleDefinitionOrNull(role)?.IsGrantedByDefault(permission) ?? false;
        }
    }
}
