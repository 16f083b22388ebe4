using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// JSON configuration of a device; SubType tells several configs of one device apart.
    /// </summary>
    [Table("UmsDeviceConfig")]
    public class DeviceConfig : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int DeviceId { get; set; }

        [ForeignKey(nameof(DeviceId))]
        public Device Device { get; set; }

        public int? SubType { get; set; }

        public string ConfigData { get; set; }

        /// <summary>
        /// Version of the ConfigData layout; the parser of that version reads it. 0, the current one, unless
        /// set (none of the 47 places that make a config sets it, and the readers take Version.Value).
        /// </summary>
        public int? Version { get; set; } = 0;

        public ICollection<DeviceConfigReg> DeviceConfigRegs { get; set; }
    }
}
