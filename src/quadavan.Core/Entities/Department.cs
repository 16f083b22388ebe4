/*
 * Stores departments per tenant. Each may be tied to a unified access group through UAGId, and it
 * holds the card holders whose DepartmentId points to it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    [Table("UmsDepartment")]
    public class Department : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string Notes { get; set; }

        public bool? ReadOnly { get; set; }

        public int? UAGId { get; set; }

        [ForeignKey(nameof(UAGId))]
        public UnifiedAccessGroup UAG { get; set; }

        public ICollection<CardHolder> CardHolders { get; set; }
    }
}
