/*
 * Stores a tenant's custom field definition, its CustomDataType and resource labels, with full
 * audit and soft delete from FullAuditedEntity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    [Table("UmsCustomField")]
    public partial class CustomField : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public CustomDataType CustomType { get; set; }

        public string ResourceLabels { get; set; }
    }
}
