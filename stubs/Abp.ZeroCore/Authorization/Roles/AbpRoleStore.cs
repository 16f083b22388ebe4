// Stand-in for the Abp.ZeroCore package (not served here): the ASP.NET Core Identity role store on ABP repositories.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;

namespace Abp.Authorization.Roles
{
    /// <summary>Stores roles in AbpRoles; lookups by name see the roles of the current tenant.</summary>
    public class AbpRoleStore<TRole, TUser> : IRoleStore<TRole>, IQueryableRoleStore<TRole>
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public IRepository<TRole> RoleRepository { get; }

        public AbpRoleStore(IUnitOfWorkManager unitOfWorkManager, IRepository<TRole> roleRepository)
        {
            UnitOfWorkManager = unitOfWorkManager;
            RoleRepository = roleRepository;
        }

        public virtual IQueryable<TRole> Roles => RoleRepository.GetAll();

        protected async Task<T> InUowAsync<T>(Func<Task<T>> action)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                var result = await action();
                await uow.CompleteAsync();
                return result;
            }
        }

        /// <summary>
        /// Cancellation tokens are ignored and the role argument is not null-checked in this stub's
        /// store methods, unlike ABP's role store, which checks for cancellation and a null role
        /// first.
        /// </summary>
        public virtual Task<IdentityResult> CreateAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                await RoleRepository.InsertAsync(role);
                await UnitOfWorkManager.Current.SaveChangesAsync();
                return IdentityResult.Success;
            });
        }

        public virtual Task<IdentityResult> UpdateAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                role.ConcurrencyStamp = Guid.NewGuid().ToString();
                await RoleRepository.UpdateAsync(role);
                await UnitOfWorkManager.Current.SaveChangesAsync();
                return IdentityResult.Success;
            });
        }

        public virtual Task<IdentityResult> DeleteAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return InUowAsync(async () =>
            {
                await RoleRepository.DeleteAsync(role);
                await UnitOfWorkManager.Current.SaveChangesAsync();
                return IdentityResult.Success;
            });
        }

        public virtual Task<string> GetRoleIdAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(role.Id.ToString());
        }

        public virtual Task<string> GetRoleNameAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(role.Name);
        }

        public virtual Task SetRoleNameAsync(TRole role, string roleName, CancellationToken cancellationToken = default)
        {
            role.Name = roleName;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetNormalizedRoleNameAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(role.NormalizedName);
        }

        public virtual Task SetNormalizedRoleNameAsync(TRole role, string normalizedName, CancellationToken cancellationToken = default)
        {
            role.NormalizedName = normalizedName;
            return Task.CompletedTask;
        }

        public virtual Task<TRole> FindByIdAsync(string roleId, CancellationToken cancellationToken = default)
        {
            var id = Convert.ToInt32(roleId);
            return InUowAsync(() => RoleRepository.FirstOrDefaultAsync(id));
        }

        public virtual Task<TRole> FindByNameAsync(string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            return InUowAsync(() => RoleRepository.FirstOrDefaultAsync(r => r.NormalizedName == normalizedRoleName));
        }

        public virtual void Dispose()
        {
        }
    }
}
