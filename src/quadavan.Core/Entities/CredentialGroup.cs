using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// Card format: technology, bit length and offset of the card data.
    /// </summary>
    [Table("UmsCredentialGroup")]
    public class CredentialGroup : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public ControllerCredentialType Type { get; set; }

        public int BitLength { get; set; }

        public int CardOffset { get; set; }

        public bool ReadOnly { get; set; }

        public int Technology { get; set; }

        /// <summary>
        /// Site code the group's credentials take when none is given.
        /// </summary>
        public ulong? SiteCode { get; set; }

        public string Notes { get; set; }
    }
}
