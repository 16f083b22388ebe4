using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Authorization.Roles.Dto
{
    /// <summary>
    /// A role as the edit form holds it (RoleToRoleEditDtoMapper / RoleEditDtoToRoleMapper). A null Id is a new role.
    /// </summary>
    public class RoleEditDto
    {
        public int? Id { get; set; }

        public string DisplayName { get; set; }

        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// A row of the role list (RoleToRoleListDtoMapper).
    /// </summary>
    public class RoleListDto : EntityDto
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsStatic { get; set; }

        public bool IsDefault { get; set; }

        public DateTime CreationTime { get; set; }
    }

    /// <summary>
    /// The role being saved, as RoleAuditHelper compares it.
    /// </summary>
    public class CreateOrUpdateRoleInput
    {
        public RoleEditDto Role { get; set; }

        public List<string> GrantedPermissionNames { get; set; }
    }
}
