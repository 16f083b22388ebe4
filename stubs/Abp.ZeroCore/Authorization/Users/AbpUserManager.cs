// Stand-in for the Abp.ZeroCore package (not served here): the user manager on ASP.NET Core Identity, with user permissions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.Threading;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Abp.Authorization.Users
{
    /// <summary>
    /// Manages users through ASP.NET Core Identity (password hashing and checks, roles, lockout). A user has a
    /// permission when a UserPermissionSetting grants it, or, without such a row, when one of the user's roles has it;
    /// a prohibiting user row (IsGranted false) takes it away whatever the roles say.
    /// </summary>
    public class AbpUserManager<TRole, TUser> : UserManager<TUser>, IDomainService
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        public IAbpSession AbpSession { get; set; }

        public AbpRoleManager<TRole, TUser> RoleManager { get; }

        public AbpUserStore<TRole, TUser> AbpStore { get; }

        protected IPermissionManager PermissionManager { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IRepository<UserPermissionSetting, long> UserPermissionRepository { get; }

        public AbpUserManager(
            AbpRoleManager<TRole, TUser> roleManager,
            AbpUserStore<TRole, TUser> store,
            IOptions<IdentityOptions> optionsAccessor,
            IPasswordHasher<TUser> passwordHasher,
            IEnumerable<IUserValidator<TUser>> userValidators,
            IEnumerable<IPasswordValidator<TUser>> passwordValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            IServiceProvider services,
            ILogger<UserManager<TUser>> logger,
            IPermissionManager permissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<UserPermissionSetting, long> userPermissionRepository)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
        {
            RoleManager = roleManager;
            AbpStore = store;
            PermissionManager = permissionManager;
            UnitOfWorkManager = unitOfWorkManager;
            UserPermissionRepository = userPermissionRepository;
            AbpSession = NullAbpSession.Instance;
        }

        public override async Task<IdentityResult> CreateAsync(TUser user)
        {
            if (!user.TenantId.HasValue && AbpSession.TenantId.HasValue)
            {
                user.TenantId = AbpSession.TenantId;
            }

            var duplicate = await CheckDuplicateUsernameOrEmailAddressAsync(user.Id, user.UserName, user.EmailAddress);
            if (!duplicate.Succeeded)
            {
                return duplicate;
            }

            return await base.CreateAsync(user);
        }

        public override async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var duplicate = await CheckDuplicateUsernameOrEmailAddressAsync(user.Id, user.UserName, user.EmailAddress);
            if (!duplicate.Succeeded)
            {
                return duplicate;
            }

            return await base.UpdateAsync(user);
        }

        /// <summary>Fails when another user of the current tenant has the user name or email address.</summary>
        public virtual async Task<IdentityResult> CheckDuplicateUsernameOrEmailAddressAsync(long? expectedUserId, string userName, string emailAddress)
        {
            var byName = await FindByNameAsync(userName);
            if (byName != null && byName.Id != expectedUserId)
            {
                // Uses Identity's ErrorDescriber texts, unlike ABP's user manager, which returns
                // localized messages of its own.
                return IdentityResult.Failed(ErrorDescriber.DuplicateUserName(userName));
            }

            if (!string.IsNullOrEmpty(emailAddress))
            {
                var byEmail = await FindByEmailAsync(emailAddress);
                if (byEmail != null && byEmail.Id != expectedUserId)
                {
                    return IdentityResult.Failed(ErrorDescriber.DuplicateEmail(emailAddress));
                }
            }

            return IdentityResult.Success;
        }

        public virtual async Task<TUser> GetUserByIdAsync(long userId)
        {
            return await FindByIdAsync(userId.ToString()) ?? throw new AbpException("There is no user with id: " + userId);
        }

        public virtual TUser GetUserById(long userId)
        {
            return AsyncHelper.RunSync(() => GetUserByIdAsync(userId));
        }

        public virtual async Task<TUser> FindByNameOrEmailAsync(string userNameOrEmailAddress)
        {
            return await FindByNameAsync(userNameOrEmailAddress) ?? await FindByEmailAsync(userNameOrEmailAddress);
        }

        public virtual async Task<TUser> FindByNameOrEmailAsync(int? tenantId, string userNameOrEmailAddress)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                TUser user;
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    user = await FindByNameOrEmailAsync(userNameOrEmailAddress);
                }

                await uow.CompleteAsync();
                return user;
            }
        }

        /// <summary>Leaves the user in exactly the named roles.</summary>
        public virtual async Task<IdentityResult> SetRolesAsync(TUser user, string[] roleNames)
        {
            var current = await GetRolesAsync(user);
            foreach (var roleName in current.Where(r => !roleNames.Contains(r)))
            {
                var result = await RemoveFromRoleAsync(user, roleName);
                if (!result.Succeeded)
                {
                    return result;
                }
            }

            foreach (var roleName in roleNames.Where(r => !current.Contains(r)))
            {
                var result = await AddToRoleAsync(user, roleName);
                if (!result.Succeeded)
                {
                    return result;
                }
            }

            return IdentityResult.Success;
        }

        // Permissions

        public virtual async Task<bool> IsGrantedAsync(long userId, string permissionName)
        {
            var permission = PermissionManager.GetPermissionOrNull(permissionName);
            return permission != null && await IsGrantedAsync(userId, permission);
        }

        public virtual bool IsGranted(long userId, string permissionName)
        {
            return AsyncHelper.RunSync(() => IsGrantedAsync(userId, permissionName));
        }

        public virtual Task<bool> IsGrantedAsync(TUser user, Permission permission)
        {
            return IsGrantedAsync(user.Id, permission);
        }

        /// <summary>
        /// Checks only the user's side and stored grants, and reads them from the repositories on
        /// each call. ABP's user manager also serves this from a permission cache and refuses a
        /// permission whose feature dependency the tenant does not satisfy; this stub does neither.
        /// </summary>
        public virtual async Task<bool> IsGrantedAsync(long userId, Permission permission)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                bool result;
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var user = await AbpStore.UserRepository.FirstOrDefaultAsync(userId);
                    result = user != null && await IsGrantedInternalAsync(user, permission, await GetPermissionSettingsAsync(userId));
                }

                await uow.CompleteAsync();
                return result;
            }
        }

        public virtual async Task<IReadOnlyList<Permission>> GetGrantedPermissionsAsync(TUser user)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                var granted = new List<Permission>();
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var settings = await GetPermissionSettingsAsync(user.Id);
                    foreach (var permission in PermissionManager.GetAllPermissions(false))
                    {
                        if (await IsGrantedInternalAsync(user, permission, settings))
                        {
                            granted.Add(permission);
                        }
                    }
                }

                await uow.CompleteAsync();
                return granted;
            }
        }

        /// <summary>Leaves the user with exactly the given permissions (rows are stored only where the roles say otherwise).</summary>
        public virtual async Task SetGrantedPermissionsAsync(TUser user, IEnumerable<Permission> permissions)
        {
            var wanted = permissions.Select(p => p.Name).ToHashSet();
            var current = (await GetGrantedPermissionsAsync(user)).Select(p => p.Name).ToHashSet();
            foreach (var permission in PermissionManager.GetAllPermissions(false))
            {
                if (wanted.Contains(permission.Name) && !current.Contains(permission.Name))
                {
                    await GrantPermissionAsync(user, permission);
                }
                else if (!wanted.Contains(permission.Name) && current.Contains(permission.Name))
                {
                    await ProhibitPermissionAsync(user, permission);
                }
            }
        }

        public virtual Task GrantPermissionAsync(TUser user, Permission permission)
        {
            return SetPermissionAsync(user, permission, true);
        }

        public virtual Task ProhibitPermissionAsync(TUser user, Permission permission)
        {
            return SetPermissionAsync(user, permission, false);
        }

        public virtual async Task ResetAllPermissionsAsync(TUser user)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    await UserPermissionRepository.DeleteAsync(p => p.UserId == user.Id);
                    await UnitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
            }
        }

        protected virtual async Task SetPermissionAsync(TUser user, Permission permission, bool isGranted)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    await UserPermissionRepository.DeleteAsync(p => p.UserId == user.Id && p.Name == permission.Name);
                    await UnitOfWorkManager.Current.SaveChangesAsync();
                    var byRoles = await IsGrantedByRolesAsync(user, permission);
                    if (byRoles != isGranted)
                    {
                        await UserPermissionRepository.InsertAsync(new UserPermissionSetting
                        {
                            TenantId = user.TenantId,
                            UserId = user.Id,
                            Name = permission.Name,
                            IsGranted = isGranted
                        });
                        await UnitOfWorkManager.Current.SaveChangesAsync();
                    }
                }

                await uow.CompleteAsync();
            }
        }

        protected virtual async Task<bool> IsGrantedInternalAsync(TUser user, Permission permission, Dictionary<string, bool> userSettings)
        {
            var side = user.TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            if (!permission.MultiTenancySides.HasFlag(side))
            {
                return false;
            }

            if (userSettings.TryGetValue(permission.Name, out var isGranted))
            {
                return isGranted;
            }

            return await IsGrantedByRolesAsync(user, permission);
        }

        protected virtual async Task<bool> IsGrantedByRolesAsync(TUser user, Permission permission)
        {
            foreach (var roleId in await AbpStore.GetRoleIdsAsync(user.Id))
            {
                if (await RoleManager.IsGrantedAsync(roleId, permission))
                {
                    return true;
                }
            }

            return false;
        }

        protected virtual async Task<Dictionary<string, bool>> GetPermissionSettingsAsync(long userId)
        {
            var settings = await UserPermissionRepository.GetAllListAsync(p => p.UserId == userId);
            var result = new Dictionary<string, bool>();
            foreach (var setting in settings)
            {
                result[setting.Name] = result.TryGetValue(setting.Name, out var granted) ? granted && setting.IsGranted : setting.IsGranted;
            }

            return result;
        }
    }
}
