/*
 * User manager for the application's Role and User types. Nearly everything is forwarded to
 * AbpUserManager. The one addition answers a question from the Operator table: whether a user may
 * use the external API, judged by the operator row linked to the user through UserId.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using quadavan.Authorization.Roles;
using quadavan.Entities;

namespace quadavan.Authorization.Users
{
    public class UserManager : AbpUserManager<Role, User>
    {
        /// <summary>
        /// Operator rows are found by comparing their UserId with the user's id, not through a
        /// navigation property.
        /// </summary>
        private readonly IRepository<Operator> _operatorRepository;

        public UserManager(
            RoleManager roleManager,
            UserStore store,
            IOptions<IdentityOptions> optionsAccessor,
            IPasswordHasher<User> passwordHasher,
            IEnumerable<IUserValidator<User>> userValidators,
            IEnumerable<IPasswordValidator<User>> passwordValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            IServiceProvider services,
            ILogger<UserManager<User>> logger,
            IPermissionManager permissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<UserPermissionSetting, long> userPermissionRepository,
            IRepository<Operator> operatorRepository)
            : base(
                roleManager,
                store,
                optionsAccessor,
                passwordHasher,
                userValidators,
                passwordValidators,
                keyNormalizer,
                errors,
                services,
                logger,
                permissionManager,
                unitOfWorkManager,
                userPermissionRepository)
        {
            _operatorRepository = operatorRepository;
        }

        /// <summary>
        /// True when the user's operator record allows the external API. A user with no operator record is no
        /// external API user.
        /// </summary>
        public virtual async Task<bool> IsExternalApi(long userId)
        {
            // Takes the first operator row for the user; if several rows share a UserId, which one
            // wins depends on database order. For example, a user with no row gives false, and a
            // row with IsExternalAPI true gives true.
            var op = await _operatorRepository.FirstOrDefaultAsync(x => x.UserId == userId);
            return op != null && op.IsExternalAPI;
        }
    }
}
