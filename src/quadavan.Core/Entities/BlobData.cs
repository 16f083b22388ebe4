/*
 * Raw bytes kept per tenant in UmsBlobData, classed by BlobType and tied to another record by
 * RefId; DeviceConfigReg points here through DataId.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    [Table("UmsBlobData")]
    public class BlobData : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public quadavan.ServiceCore.Shared.BlobType BlobType { get; set; }

        public int RefId { get; set; }

        public byte[] Content { get; set; }
    }
}
