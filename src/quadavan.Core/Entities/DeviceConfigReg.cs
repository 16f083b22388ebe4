using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// A register of a device config (DeviceConfigId); its content is the Data row.
    /// </summary>
    [Table("UmsDeviceConfigReg")]
    public class DeviceConfigReg : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int DeviceConfigId { get; set; }

        [ForeignKey(nameof(DeviceConfigId))]
        public DeviceConfig DeviceConfig { get; set; }

        public int? DataId { get; set; }

        [ForeignKey(nameof(DataId))]
        public BlobData Data { get; set; }
    }
}
