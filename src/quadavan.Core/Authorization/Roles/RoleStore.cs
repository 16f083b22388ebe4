/*
 * Stores roles through the Role repository for ABP's role store; RoleManager receives this store
 * in its constructor.
 */
using Abp.Authorization.Roles;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using quadavan.Authorization.Users;

namespace quadavan.Authorization.Roles
{
    public class RoleStore : AbpRoleStore<Role, User>
    {
        public RoleStore(IUnitOfWorkManager unitOfWorkManager, IRepository<Role> roleRepository)
            : base(unitOfWorkManager, roleRepository)
        {
        }
    }
}
