// Stand-in for the Abp.ZeroCore package (not served here): external logins and claims of a user.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Users
{
    [Table("AbpUserLogins")]
    public class UserLogin : Entity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual long UserId { get; set; }

        [Required, StringLength(128)]
        public virtual string LoginProvider { get; set; }

        [Required, StringLength(256)]
        public virtual string ProviderKey { get; set; }
    }

    /// <summary>
    /// This stub has only the default constructor and lacks the package's constructor that takes a
    /// user and a Claim.
    /// </summary>
    [Table("AbpUserClaims")]
    public class UserClaim : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual long UserId { get; set; }

        [StringLength(256)]
        public virtual string ClaimType { get; set; }

        public virtual string ClaimValue { get; set; }
    }
}
