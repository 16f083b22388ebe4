/*
 * ABP's user store bound to this application's User and Role types; it reads and writes users,
 * roles and user-role links through the three repositories it forwards to the base.
 */
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using quadavan.Authorization.Roles;

namespace quadavan.Authorization.Users
{
    public class UserStore : AbpUserStore<Role, User>
    {
        public UserStore(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<User, long> userRepository,
            IRepository<Role> roleRepository,
            IRepository<UserRole, long> userRoleRepository)
            : base(unitOfWorkManager, userRepository, roleRepository, userRoleRepository)
        {
        }
    }
}
