using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// Access group across controllers (UAG), made of controller access groups.
    /// </summary>
    [Table("UmsUAG")]
    public class UnifiedAccessGroup : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int? RegionId { get; set; }
    }
}
