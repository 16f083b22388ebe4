/*
 * Extends ABP's tenant with subscription state (end date, trial flag and payment type) and with
 * branding references. Each logo, light or dark and full or minimal, is a nullable Guid id paired
 * with a MIME type string, and the custom CSS is also referenced by id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.MultiTenancy;
using quadavan.Authorization.Users;

namespace quadavan.MultiTenancy
{
    /// <summary>
    /// A tenant (AbpTenants) with its subscription and the ids of its logos and custom CSS.
    /// </summary>
    public class Tenant : AbpTenant<User>
    {
        /// <summary>
        /// One limit shared by all four logo MIME type properties through their MaxLength
        /// attributes.
        /// </summary>
        public const int MaxLogoMimeTypeLength = 64;

        /// <summary>
        /// Nullable, so a tenant can exist with no subscription end date stored.
        /// </summary>
        public virtual DateTime? SubscriptionEndDateUtc { get; set; }

        public virtual bool IsInTrialPeriod { get; set; }

        public virtual Payments.SubscriptionPaymentType SubscriptionPaymentType { get; set; }

        public virtual Guid? CustomCssId { get; set; }

        public virtual Guid? DarkLogoId { get; set; }

        [MaxLength(MaxLogoMimeTypeLength)]
        public virtual string DarkLogoFileType { get; set; }

        public virtual Guid? DarkLogoMinimalId { get; set; }

        [MaxLength(MaxLogoMimeTypeLength)]
        public virtual string DarkLogoMinimalFileType { get; set; }

        public virtual Guid? LightLogoId { get; set; }

        [MaxLength(MaxLogoMimeTypeLength)]
        public virtual string LightLogoFileType { get; set; }

        public virtual Guid? LightLogoMinimalId { get; set; }

        [MaxLength(MaxLogoMimeTypeLength)]
        public virtual string LightLogoMinimalFileType { get; set; }

        /// <summary>
        /// The protected parameterless constructor lets the ORM materialize rows; application code
        /// uses the public constructor, which takes the tenancy name and the display name.
        /// </summary>
        protected Tenant()
        {
        }

        public Tenant(string tenancyName, string name)
            : base(tenancyName, name)
        {
        }
    }
}
