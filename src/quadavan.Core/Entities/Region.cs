using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// Internal regions are generated (full access); ReadOnly marks the system default ones.
    /// </summary>
    [Table("UmsRegion")]
    public class Region : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string Notes { get; set; }

        public bool Internal { get; set; }

        public bool? ReadOnly { get; set; }

        public int? CardholdersInRegionLimit { get; set; }

        /// <summary>
        /// The region this one is a sub-region of (set by the region assignment of WmsRegionsAppService's selection list).
        /// </summary>
        public int? ParentId { get; set; }
    }
}
