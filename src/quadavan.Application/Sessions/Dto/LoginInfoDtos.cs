/*
 * Holds what is sent back about the current session: the signed-in user, that user's tenant with
 * its subscription state, custom stylesheet and logo file ids, and the tenant's edition, which
 * TenantLoginInfoDto nests through its Edition property.
 */
using System;
using Abp.Application.Services.Dto;
using quadavan.MultiTenancy.Payments;

namespace quadavan.Sessions.Dto
{
    /// <summary>
    /// The signed-in user (UserToUserLoginInfoDtoMapper).
    /// </summary>
    public class UserLoginInfoDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        /// <summary>
        /// Nullable, so a user can have no profile picture id.
        /// </summary>
        public Guid? ProfilePictureId { get; set; }
    }

    /// <summary>
    /// The tenant of the signed-in user, with its subscription and branding (TenantToTenantLoginInfoDtoMapper).
    /// </summary>
    public class TenantLoginInfoDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public DateTime CreationTime { get; set; }

        /// <summary>
        /// Nullable, so a tenant can have no subscription end date.
        /// </summary>
        public DateTime? SubscriptionEndDateUtc { get; set; }

        public bool IsInTrialPeriod { get; set; }

        public SubscriptionPaymentType SubscriptionPaymentType { get; set; }

        public EditionInfoDto Edition { get; set; }

        /// <summary>
        /// Id of a custom stylesheet file; nullable like the logo ids below.
        /// </summary>
        public Guid? CustomCssId { get; set; }

        /// <summary>
        /// Logos come in dark and light, full and minimal variants, and each id is paired with a
        /// file type string in the property that follows it.
        /// </summary>
        public Guid? DarkLogoId { get; set; }

        public string DarkLogoFileType { get; set; }

        public Guid? DarkLogoMinimalId { get; set; }

        public string DarkLogoMinimalFileType { get; set; }

        public Guid? LightLogoId { get; set; }

        public string LightLogoFileType { get; set; }

        public Guid? LightLogoMinimalId { get; set; }

        public string LightLogoMinimalFileType { get; set; }
    }

    /// <summary>
    /// The edition of the signed-in user's tenant (TenantToTenantLoginInfoDtoMapper).
    /// </summary>
    public class EditionInfoDto : EntityDto
    {
        public string DisplayName { get; set; }
    }
}
