// Stand-in for the Abp.ZeroCore package (not served here): the role entity base.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Roles
{
    /// <summary>A role, stored in AbpRoles. Its permissions are RolePermissionSetting rows.</summary>
    [Table("AbpRoles")]
    public abstract class AbpRoleBase : FullAuditedEntity<int>, IMayHaveTenant
    {
        public const int MaxNameLength = 32;
        public const int MaxDisplayNameLength = 64;

        public virtual int? TenantId { get; set; }

        [Required, StringLength(MaxNameLength)]
        public virtual string Name { get; set; }

        [Required, StringLength(MaxNameLength)]
        public virtual string NormalizedName { get; set; }

        [Required, StringLength(MaxDisplayNameLength)]
        public virtual string DisplayName { get; set; }

        /// <summary>A static role can not be deleted or renamed.</summary>
        public virtual bool IsStatic { get; set; }

        /// <summary>Default roles are given to new users.</summary>
        public virtual bool IsDefault { get; set; }

        [StringLength(128)]
        public virtual string ConcurrencyStamp { get; set; }

        [ForeignKey("RoleId")]
        public virtual ICollection<RolePermissionSetting> Permissions { get; set; }

        protected AbpRoleBase()
        {
            ConcurrencyStamp = System.Guid.NewGuid().ToString();
            Permissions = new List<RolePermissionSetting>();
        }

        protected AbpRoleBase(int? tenantId, string name, string displayName)
            : this()
        {
            TenantId = tenantId;
            Name = name;
            DisplayName = displayName;
            SetNormalizedName();
        }

        public virtual void SetNormalizedName()
        {
            // A null Name leaves NormalizedName null in this stub, whereas ABP's own
            // SetNormalizedName calls ToUpperInvariant on Name directly and so throws.
            NormalizedName = Name?.ToUpperInvariant();
        }

        public override string ToString()
        {
            return $"[Role {Id}, Name={Name}]";
        }
    }
}
