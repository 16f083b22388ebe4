// Stand-in for the Abp.ZeroCore package (not served here): stored permission grants (AbpPermissions, one table with a Discriminator).
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization
{
    /// <summary>A permission granted (IsGranted true) or prohibited (false) to a role or user.</summary>
    [Table("AbpPermissions")]
    public abstract class PermissionSetting : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        [Required, StringLength(128)]
        public virtual string Name { get; set; }

        public virtual bool IsGranted { get; set; }

        protected PermissionSetting()
        {
            IsGranted = true;
        }
    }
}

namespace Abp.Authorization.Roles
{
    public class RolePermissionSetting : PermissionSetting
    {
        public virtual int RoleId { get; set; }
    }
}

namespace Abp.Authorization.Users
{
    public class UserPermissionSetting : PermissionSetting
    {
        public virtual long UserId { get; set; }
    }
}
