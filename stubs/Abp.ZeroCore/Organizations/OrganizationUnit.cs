// Stand-in for the Abp.ZeroCore package (not served here): organization units and their user and role links.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Organizations
{
    /// <summary>
    /// This stub has no Children collection, no constructor taking tenant, display name and parent,
    /// and no static code helpers such as CreateCode or CalculateNextCode, all of which ABP's
    /// OrganizationUnit provides.
    /// </summary>
    [Table("AbpOrganizationUnits")]
    public class OrganizationUnit : FullAuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual long? ParentId { get; set; }

        [ForeignKey("ParentId")]
        public virtual OrganizationUnit Parent { get; set; }

        /// <summary>Hierarchical code, e.g. "00001.00002".</summary>
        [Required, StringLength(95)]
        public virtual string Code { get; set; }

        [Required, StringLength(128)]
        public virtual string DisplayName { get; set; }
    }

    [Table("AbpUserOrganizationUnits")]
    public class UserOrganizationUnit : CreationAuditedEntity<long>, IMayHaveTenant, ISoftDelete
    {
        public virtual int? TenantId { get; set; }

        public virtual long UserId { get; set; }

        public virtual long OrganizationUnitId { get; set; }

        public virtual bool IsDeleted { get; set; }

        public UserOrganizationUnit()
        {
        }

        public UserOrganizationUnit(int? tenantId, long userId, long organizationUnitId)
        {
            TenantId = tenantId;
            UserId = userId;
            OrganizationUnitId = organizationUnitId;
        }
    }

    [Table("AbpOrganizationUnitRoles")]
    public class OrganizationUnitRole : CreationAuditedEntity<long>, IMayHaveTenant, ISoftDelete
    {
        public virtual int? TenantId { get; set; }

        public virtual int RoleId { get; set; }

        public virtual long OrganizationUnitId { get; set; }

        public virtual bool IsDeleted { get; set; }

        public OrganizationUnitRole()
        {
        }

        public OrganizationUnitRole(int? tenantId, int roleId, long organizationUnitId)
        {
            TenantId = tenantId;
            RoleId = roleId;
            OrganizationUnitId = organizationUnitId;
        }
    }
}
