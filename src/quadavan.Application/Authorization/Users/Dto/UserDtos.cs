using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Authorization.Users.Dto
{
    /// <summary>
    /// A user as the edit form holds it (UserToUserEditDtoMapper / UserEditDtoToUserMapper, UserAuditHelper).
    /// A null Id is a new user.
    /// </summary>
    public class UserEditDto
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public bool IsActive { get; set; }

        public bool ShouldChangePasswordOnNextLogin { get; set; }

        public bool IsTwoFactorEnabled { get; set; }

        public bool IsLockoutEnabled { get; set; }

        public bool UseReservedSeat { get; set; }

        public string AuthenticationSource { get; set; }
    }

    /// <summary>
    /// A row of the user list (UserToUserListDtoMapper).
    /// </summary>
    public class UserListDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public Guid? ProfilePictureId { get; set; }

        public bool IsEmailConfirmed { get; set; }

        public List<UserListRoleDto> Roles { get; set; }

        public bool IsActive { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime? LockoutEndDateUtc { get; set; }

        public string AuthenticationSource { get; set; }

        public bool UseReservedSeat { get; set; }
    }

    /// <summary>
    /// One role of a user in the user list (UserRoleToUserListRoleDtoMapper).
    /// </summary>
    public class UserListRoleDto
    {
        public int RoleId { get; set; }
    }

    /// <summary>
    /// A user as UserListDtoToUserControlDtoMapper copies it from UserListDto.
    /// </summary>
    public class UserControlDto : EntityDto<long>
    {
    }
}
