using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Extensions;
using Abp.Mapperly;
using Abp.MultiTenancy;
using Abp.Organizations;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping <see cref="T:Abp.Authorization.Users.UserRole" /> to <see cref="T:quadavan.Authorization.Users.Dto.UserListRoleDto" />.
    /// </summary>
    public class UserRoleToUserListRoleDtoMapper : MapperBase<UserRole, UserListRoleDto>
    {
        /// <summary>
        /// Map <see cref="UserRole" /> to a new <see cref="T:quadavan.Authorization.Users.Dto.UserListRoleDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="UserRole" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.Authorization.Users.Dto.UserListRoleDto" />.</returns>
        public override UserListRoleDto Map(UserRole source)
        {
            // Only RoleId is copied into the new object. This method has no null guard, so a null
            // source throws NullReferenceException instead of returning null.
            var target = new UserListRoleDto
            {
                RoleId = source.RoleId
            };

            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Authorization.Users.Dto.UserListRoleDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="UserRole" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Authorization.Users.Dto.UserListRoleDto" /> value.</param>
        public override void Map(UserRole source, UserListRoleDto destination)
        {
            // Only RoleId is overwritten, and every other member of destination keeps its value. A
            // null source or destination throws NullReferenceException here.
            destination.RoleId = source.RoleId;
        }
    }
}
