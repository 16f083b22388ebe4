/*
 * Converts a User into a UserListDto, including its role assignments. The public overrides forward
 * to private MapInternal methods that Mapperly generates. Roles are handled by two helpers:
 * MapToUserListRoleDto turns one UserRole into a UserListRoleDto, and MapToListOfUserListRoleDto
 * converts a whole ICollection of them. Mapperly reuses user-declared methods like these wherever
 * a member's source and target types match their signatures.
 */
using System.Collections.Generic;
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users;
using quadavan.Authorization.Users.Dto;
using Abp.Authorization.Users;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UserToUserListDtoMapper : MapperBase<User, UserListDto>
    {
        public override UserListDto Map(User source)
        {
            return MapInternal(source);
        }

        public override void Map(User source, UserListDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Besides the name and contact fields, the row carries LockoutEndDateUtc,
        /// IsEmailConfirmed, UseReservedSeat, AuthenticationSource, IsActive, CreationTime and the
        /// Roles collection, fourteen members in all. Roles goes through the helper methods at the
        /// end of the class.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(UserListDto.Id))]
        [MapProperty(nameof(User.Name),
            nameof(UserListDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(UserListDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(UserListDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(UserListDto.EmailAddress))]
        [MapProperty(nameof(User.LockoutEndDateUtc),
            nameof(UserListDto.LockoutEndDateUtc))]
        [MapProperty(nameof(User.PhoneNumber),
            nameof(UserListDto.PhoneNumber))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(UserListDto.ProfilePictureId))]
        [MapProperty(nameof(User.IsEmailConfirmed),
            nameof(UserListDto.IsEmailConfirmed))]
        [MapProperty(nameof(User.UseReservedSeat),
            nameof(UserListDto.UseReservedSeat))]
        [MapProperty(nameof(User.AuthenticationSource),
            nameof(UserListDto.AuthenticationSource))]
        [MapProperty(nameof(User.Roles),
            nameof(UserListDto.Roles))]
        [MapProperty(nameof(User.IsActive),
            nameof(UserListDto.IsActive))]
        [MapProperty(nameof(User.CreationTime),
            nameof(UserListDto.CreationTime))]
        private partial UserListDto MapInternal(User source);

        /// <summary>
        /// Copies the same fourteen members onto an existing dto. Both attribute lists must be
        /// edited together.
        /// </summary>
        [MapProperty(nameof(User.Id),
            nameof(UserListDto.Id))]
        [MapProperty(nameof(User.Name),
            nameof(UserListDto.Name))]
        [MapProperty(nameof(User.Surname),
            nameof(UserListDto.Surname))]
        [MapProperty(nameof(User.UserName),
            nameof(UserListDto.UserName))]
        [MapProperty(nameof(User.EmailAddress),
            nameof(UserListDto.EmailAddress))]
        [MapProperty(nameof(User.LockoutEndDateUtc),
            nameof(UserListDto.LockoutEndDateUtc))]
        [MapProperty(nameof(User.PhoneNumber),
            nameof(UserListDto.PhoneNumber))]
        [MapProperty(nameof(User.ProfilePictureId),
            nameof(UserListDto.ProfilePictureId))]
        [MapProperty(nameof(User.IsEmailConfirmed),
            nameof(UserListDto.IsEmailConfirmed))]
        [MapProperty(nameof(User.UseReservedSeat),
            nameof(UserListDto.UseReservedSeat))]
        [MapProperty(nameof(User.AuthenticationSource),
            nameof(UserListDto.AuthenticationSource))]
        [MapProperty(nameof(User.Roles),
            nameof(UserListDto.Roles))]
        [MapProperty(nameof(User.IsActive),
            nameof(UserListDto.IsActive))]
        [MapProperty(nameof(User.CreationTime),
            nameof(UserListDto.CreationTime))]
        private partial void MapInternal(User source, UserListDto destination);

        /// <summary>
        /// Only RoleId is named explicitly. Any other members that UserRole and UserListRoleDto
        /// share by name are matched by Mapperly convention.
        /// </summary>
        [MapProperty(nameof(UserRole.RoleId),
            nameof(UserListRoleDto.RoleId))]
        private partial UserListRoleDto MapToUserListRoleDto(UserRole source);

        /// <summary>
        /// Runs each element through MapToUserListRoleDto into a new List and keeps the order of
        /// enumeration. For example, roles with RoleId 3 and 7 become two entries with RoleId 3 and
        /// 7, and an empty collection gives an empty list.
        /// </summary>
        private partial List<UserListRoleDto> MapToListOfUserListRoleDto(ICollection<UserRole> source);
    }
}
