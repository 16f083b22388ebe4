// Stand-in for the Abp.ZeroCore package (not served here): the user entity base.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Users
{
    /// <summary>A user of the application, stored in AbpUsers.</summary>
    [Table("AbpUsers")]
    public abstract class AbpUserBase : FullAuditedEntity<long>, IMayHaveTenant, IPassivable
    {
        public const string AdminUserName = "admin";
        public const int MaxUserNameLength = 256;
        public const int MaxEmailAddressLength = 256;
        public const int MaxNameLength = 64;
        public const int MaxSurnameLength = 64;
        public const int MaxAuthenticationSourceLength = 64;
        public const int MaxPasswordLength = 128;
        public const int MaxPlainPasswordLength = 32;
        public const int MaxPhoneNumberLength = 32;

        public virtual int? TenantId { get; set; }

        [Required, StringLength(MaxUserNameLength)]
        public virtual string UserName { get; set; }

        [Required, StringLength(MaxUserNameLength)]
        public virtual string NormalizedUserName { get; set; }

        [Required, StringLength(MaxNameLength)]
        public virtual string Name { get; set; }

        [Required, StringLength(MaxSurnameLength)]
        public virtual string Surname { get; set; }

        [NotMapped]
        public virtual string FullName => Name + " " + Surname;

        [Required, StringLength(MaxEmailAddressLength)]
        public virtual string EmailAddress { get; set; }

        [Required, StringLength(MaxEmailAddressLength)]
        public virtual string NormalizedEmailAddress { get; set; }

        /// <summary>The password hash (ASP.NET Core Identity's PasswordHasher format).</summary>
        [Required, StringLength(MaxPasswordLength)]
        public virtual string Password { get; set; }

        public virtual bool IsEmailConfirmed { get; set; }

        [StringLength(328)]
        public virtual string EmailConfirmationCode { get; set; }

        [StringLength(328)]
        public virtual string PasswordResetCode { get; set; }

        [StringLength(MaxPhoneNumberLength)]
        public virtual string PhoneNumber { get; set; }

        public virtual bool IsPhoneNumberConfirmed { get; set; }

        [StringLength(128)]
        public virtual string SecurityStamp { get; set; }

        [StringLength(128)]
        public virtual string ConcurrencyStamp { get; set; }

        public virtual bool IsTwoFactorEnabled { get; set; }

        public virtual bool IsLockoutEnabled { get; set; }

        public virtual System.DateTime? LockoutEndDateUtc { get; set; }

        public virtual int AccessFailedCount { get; set; }

        public virtual bool IsActive { get; set; }

        /// <summary>Null for users of this database; the name of an external source otherwise.</summary>
        [StringLength(MaxAuthenticationSourceLength)]
        public virtual string AuthenticationSource { get; set; }

        public virtual bool ShouldChangePasswordOnNextLogin { get; set; }

        [ForeignKey("UserId")]
        public virtual ICollection<UserRole> Roles { get; set; }

        [ForeignKey("UserId")]
        public virtual ICollection<UserPermissionSetting> Permissions { get; set; }

        [ForeignKey("UserId")]
        public virtual ICollection<UserLogin> Logins { get; set; }

        [ForeignKey("UserId")]
        public virtual ICollection<UserClaim> Claims { get; set; }

        protected AbpUserBase()
        {
            IsActive = true;
            IsLockoutEnabled = true;
            SecurityStamp = System.Guid.NewGuid().ToString();
            ConcurrencyStamp = System.Guid.NewGuid().ToString();
            Roles = new List<UserRole>();
            Permissions = new List<UserPermissionSetting>();
            Logins = new List<UserLogin>();
            Claims = new List<UserClaim>();
        }

        /// <summary>Sets NormalizedUserName and NormalizedEmailAddress the way the user manager looks them up.</summary>
        public virtual void SetNormalizedNames()
        {
            // A null UserName or EmailAddress gives a null normalized value in this stub, unlike
            // ABP's user base, which calls ToUpperInvariant directly and so throws on null.
            NormalizedUserName = UserName?.ToUpperInvariant();
            NormalizedEmailAddress = EmailAddress?.ToUpperInvariant();
        }

        public virtual UserIdentifier ToUserIdentifier()
        {
            return new UserIdentifier(TenantId, Id);
        }

        public override string ToString()
        {
            return $"[User {Id}] {UserName}";
        }
    }
}
