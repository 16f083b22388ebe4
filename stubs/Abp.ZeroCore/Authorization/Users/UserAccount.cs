// Stand-in for the Abp.ZeroCore package (not served here): the host-side account row of a user.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Users
{
    [Table("AbpUserAccounts")]
    public class UserAccount : FullAuditedEntity<long>
    {
        public virtual int? TenantId { get; set; }

        public virtual long UserId { get; set; }

        public virtual long? UserLinkId { get; set; }

        [StringLength(AbpUserBase.MaxUserNameLength)]
        public virtual string UserName { get; set; }

        [StringLength(AbpUserBase.MaxEmailAddressLength)]
        public virtual string EmailAddress { get; set; }
    }
}
