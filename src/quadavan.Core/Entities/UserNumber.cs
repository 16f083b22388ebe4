using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Entities
{
    /// <summary>
    /// The user number a credential holds in one controller, with its PIN and duress codes.
    /// </summary>
    [Table("UmsUserNumber")]
    public class UserNumber : CreationAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int ControllerId { get; set; }

        public int? CredentialId { get; set; }

        public int UserNo { get; set; }

        public string PinCode { get; set; }

        public string DuressCode1 { get; set; }

        public string DuressCode2 { get; set; }
    }
}
