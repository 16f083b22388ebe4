using System;
using Abp.Application.Services.Dto;

namespace quadavan.Organizations.Dto
{
    /// <summary>
    /// A user of an organization unit (UserToOrganizationUnitUserListDtoMapper).
    /// </summary>
    public class OrganizationUnitUserListDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public Guid? ProfilePictureId { get; set; }
    }

    /// <summary>
    /// A role of an organization unit (RoleToOrganizationUnitRoleListDtoMapper).
    /// </summary>
    public class OrganizationUnitRoleListDto : EntityDto
    {
        public string DisplayName { get; set; }

        public string Name { get; set; }
    }
}
