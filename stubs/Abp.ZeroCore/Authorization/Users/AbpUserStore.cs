// Stand-in for the Abp.ZeroCore package (not served here): the ASP.NET Core Identity user store on ABP repositories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;

namespace Abp.Authorization.Users
{
    /// <summary>
    /// Stores users in AbpUsers and their roles in AbpUserRoles. Each call that reads or writes the database joins the
    /// current unit of work, or opens one when there is none. Lookups by name or email see the users of the current tenant.
    /// </summary>
    public class AbpUserStore<TRole, TUser> :
        IUserStore<TUser>,
        IQueryableUserStore<TUser>,
        IUserPasswordStore<TUser>,
        IUserEmailStore<TUser>,
        IUserRoleStore<TUser>,
        IUserSecurityStampStore<TUser>,
        IUserLockoutStore<TUser>,
        IUserPhoneNumberStore<TUser>,
        IUserTwoFactorStore<TUser>
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public IRepository<TUser, long> UserRepository { get; }

        protected IRepository<TRole> RoleRepository { get; }

        protected IRepository<UserRole, long> UserRoleRepository { get; }

        /// <summary>
        /// Takes only four repositories. The package's store also takes repositories for logins,
        /// claims, organization units and more. It also implements login, claim and token store
        /// interfaces, which this stub leaves out.
        /// </summary>
        public AbpUserStore(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<TUser, long> userRepository,
            IRepository<TRole> roleRepository,
            IRepository<UserRole, long> userRoleRepository)
        {
            UnitOfWorkManager = unitOfWorkManager;
            UserRepository = userRepository;
            RoleRepository = roleRepository;
            UserRoleRepository = userRoleRepository;
        }

        public virtual IQueryable<TUser> Users => UserRepository.GetAll();

        protected async Task<T> InUowAsync<T>(Func<Task<T>> action)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                var result = await action();
                await uow.CompleteAsync();
                return result;
            }
        }

        // IUserStore

        public virtual Task<string> GetUserIdAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.Id.ToString());
        }

        public virtual Task<string> GetUserNameAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.UserName);
        }

        public virtual Task SetUserNameAsync(TUser user, string userName, CancellationToken cancellationToken = default)
        {
            user.UserName = userName;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetNormalizedUserNameAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.NormalizedUserName);
        }

        public virtual Task SetNormalizedUserNameAsync(TUser user, string normalizedName, CancellationToken cancellationToken = default)
        {
            user.NormalizedUserName = normalizedName;
            return Task.CompletedTask;
        }

        /// <summary>
        /// This method ignores the cancellation token and does not check its arguments, as do the
        /// other methods here. The package's store throws when the token is cancelled and throws
        /// ArgumentNullException on a null user.
        /// </summary>
        public virtual Task<IdentityResult> CreateAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                await UserRepository.InsertAsync(user);
                await UnitOfWorkManager.Current.SaveChangesAsync();
                return IdentityResult.Success;
            });
        }

        public virtual Task<IdentityResult> UpdateAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                user.ConcurrencyStamp = Guid.NewGuid().ToString();
                await UserRepository.UpdateAsync(user);
                // Nothing here catches a concurrency error from the save. The package's store
                // catches it and returns a failed IdentityResult that reports a concurrency
                // failure.
                await UnitOfWorkManager.Current.SaveChangesAsync();
                return IdentityResult.Success;
            });
        }

        public virtual Task<IdentityResult> DeleteAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                await UserRepository.DeleteAsync(user);
                await UnitOfWorkManager.Current.SaveChangesAsync();
                return IdentityResult.Success;
            });
        }

        public virtual Task<TUser> FindByIdAsync(string userId, CancellationToken cancellationToken = default)
        {
            var id = Convert.ToInt64(userId);
            return InUowAsync(() => UserRepository.FirstOrDefaultAsync(id));
        }

        public virtual Task<TUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken = default)
        {
            return InUowAsync(() => UserRepository.FirstOrDefaultAsync(u => u.NormalizedUserName == normalizedUserName));
        }

        // IUserPasswordStore

        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash, CancellationToken cancellationToken = default)
        {
            user.Password = passwordHash;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetPasswordHashAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.Password);
        }

        public virtual Task<bool> HasPasswordAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.Password != null);
        }

        // IUserEmailStore

        public virtual Task SetEmailAsync(TUser user, string email, CancellationToken cancellationToken = default)
        {
            user.EmailAddress = email;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetEmailAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.EmailAddress);
        }

        public virtual Task<bool> GetEmailConfirmedAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.IsEmailConfirmed);
        }

        public virtual Task SetEmailConfirmedAsync(TUser user, bool confirmed, CancellationToken cancellationToken = default)
        {
            user.IsEmailConfirmed = confirmed;
            return Task.CompletedTask;
        }

        public virtual Task<TUser> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken = default)
        {
            return InUowAsync(() => UserRepository.FirstOrDefaultAsync(u => u.NormalizedEmailAddress == normalizedEmail));
        }

        public virtual Task<string> GetNormalizedEmailAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.NormalizedEmailAddress);
        }

        public virtual Task SetNormalizedEmailAsync(TUser user, string normalizedEmail, CancellationToken cancellationToken = default)
        {
            user.NormalizedEmailAddress = normalizedEmail;
            return Task.CompletedTask;
        }

        // IUserRoleStore (role names are the normalized names Identity passes in)

        protected virtual Task<TRole> FindRoleOfUserTenantAsync(TUser user, string normalizedRoleName)
        {
            return Task.FromResult(RoleRepository.GetAll()
                .FirstOrDefault(r => r.TenantId == user.TenantId && r.NormalizedName == normalizedRoleName));
        }

        public virtual Task AddToRoleAsync(TUser user, string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var role = await FindRoleOfUserTenantAsync(user, normalizedRoleName)
                               ?? throw new AbpException($"Could not find a role with name {normalizedRoleName}");
                    if (!UserRoleRepository.GetAll().Any(ur => ur.UserId == user.Id && ur.RoleId == role.Id))
                    {
                        await UserRoleRepository.InsertAsync(new UserRole(user.TenantId, user.Id, role.Id));
                        await UnitOfWorkManager.Current.SaveChangesAsync();
                    }
                }

                return true;
            });
        }

        public virtual Task RemoveFromRoleAsync(TUser user, string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var role = await FindRoleOfUserTenantAsync(user, normalizedRoleName);
                    if (role != null)
                    {
                        await UserRoleRepository.DeleteAsync(ur => ur.UserId == user.Id && ur.RoleId == role.Id);
                        await UnitOfWorkManager.Current.SaveChangesAsync();
                    }
                }

                return true;
            });
        }

        public virtual Task<IList<string>> GetRolesAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return InUowAsync<IList<string>>(() =>
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    // Only the user's direct role links count here. The package's store also
                    // returns the roles of the user's organization units.
                    var names = (from ur in UserRoleRepository.GetAll()
                                 join r in RoleRepository.GetAll() on ur.RoleId equals r.Id
                                 where ur.UserId == user.Id
                                 select r.Name).ToList();
                    return Task.FromResult<IList<string>>(names);
                }
            });
        }

        public virtual Task<bool> IsInRoleAsync(TUser user, string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            return InUowAsync(() =>
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var isIn = (from ur in UserRoleRepository.GetAll()
                                join r in RoleRepository.GetAll() on ur.RoleId equals r.Id
                                where ur.UserId == user.Id && r.NormalizedName == normalizedRoleName
                                select ur.Id).Any();
                    return Task.FromResult(isIn);
                }
            });
        }

        public virtual Task<IList<TUser>> GetUsersInRoleAsync(string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            return InUowAsync<IList<TUser>>(() =>
            {
                var users = (from u in UserRepository.GetAll()
                             join ur in UserRoleRepository.GetAll() on u.Id equals ur.UserId
                             join r in RoleRepository.GetAll() on ur.RoleId equals r.Id
                             where r.NormalizedName == normalizedRoleName
                             select u).ToList();
                return Task.FromResult<IList<TUser>>(users);
            });
        }

        /// <summary>The ids of the roles of a user (any tenant filter aside).</summary>
        public virtual Task<List<int>> GetRoleIdsAsync(long userId)
        {
            return InUowAsync(() =>
            {
                using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    return Task.FromResult(UserRoleRepository.GetAll().Where(ur => ur.UserId == userId).Select(ur => ur.RoleId).ToList());
                }
            });
        }

        // IUserSecurityStampStore

        public virtual Task SetSecurityStampAsync(TUser user, string stamp, CancellationToken cancellationToken = default)
        {
            user.SecurityStamp = stamp;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetSecurityStampAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.SecurityStamp);
        }

        // IUserLockoutStore

        public virtual Task<DateTimeOffset?> GetLockoutEndDateAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.LockoutEndDateUtc.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(user.LockoutEndDateUtc.Value, DateTimeKind.Utc))
                : (DateTimeOffset?)null);
        }

        public virtual Task SetLockoutEndDateAsync(TUser user, DateTimeOffset? lockoutEnd, CancellationToken cancellationToken = default)
        {
            user.LockoutEndDateUtc = lockoutEnd?.UtcDateTime;
            return Task.CompletedTask;
        }

        public virtual Task<int> IncrementAccessFailedCountAsync(TUser user, CancellationToken cancellationToken = default)
        {
            user.AccessFailedCount++;
            return Task.FromResult(user.AccessFailedCount);
        }

        public virtual Task ResetAccessFailedCountAsync(TUser user, CancellationToken cancellationToken = default)
        {
            user.AccessFailedCount = 0;
            return Task.CompletedTask;
        }

        public virtual Task<int> GetAccessFailedCountAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.AccessFailedCount);
        }

        public virtual Task<bool> GetLockoutEnabledAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.IsLockoutEnabled);
        }

        public virtual Task SetLockoutEnabledAsync(TUser user, bool enabled, CancellationToken cancellationToken = default)
        {
            user.IsLockoutEnabled = enabled;
            return Task.CompletedTask;
        }

        // IUserPhoneNumberStore

        public virtual Task SetPhoneNumberAsync(TUser user, string phoneNumber, CancellationToken cancellationToken = default)
        {
            user.PhoneNumber = phoneNumber;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetPhoneNumberAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.PhoneNumber);
        }

        public virtual Task<bool> GetPhoneNumberConfirmedAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.IsPhoneNumberConfirmed);
        }

        public virtual Task SetPhoneNumberConfirmedAsync(TUser user, bool confirmed, CancellationToken cancellationToken = default)
        {
            user.IsPhoneNumberConfirmed = confirmed;
            return Task.CompletedTask;
        }

        // IUserTwoFactorStore

        public virtual Task SetTwoFactorEnabledAsync(TUser user, bool enabled, CancellationToken cancellationToken = default)
        {
            user.IsTwoFactorEnabled = enabled;
            return Task.CompletedTask;
        }

        public virtual Task<bool> GetTwoFactorEnabledAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.IsTwoFactorEnabled);
        }

        public virtual void Dispose()
        {
        }
    }
}
