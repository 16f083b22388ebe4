using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Application.Editions;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Extensions;
using Abp.Localization;
using Abp.Mapperly;
using Abp.MultiTenancy;
using Abp.Notifications;
using quadavan.Authorization;
using quadavan.MultiTenancy;
using quadavan.Sessions.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping <see cref="T:quadavan.MultiTenancy.Tenant" /> to <see cref="T:quadavan.Sessions.Dto.TenantLoginInfoDto" />.
    /// </summary>
    public class TenantToTenantLoginInfoDtoMapper : MapperBase<Tenant, TenantLoginInfoDto>
    {
        /// <summary>
        /// Map <see cref="Tenant" /> to a new <see cref="T:quadavan.Sessions.Dto.TenantLoginInfoDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.Sessions.Dto.TenantLoginInfoDto" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override TenantLoginInfoDto Map(Tenant source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new TenantLoginInfoDto();
            target.TenancyName = source.TenancyName;
            target.Name = source.Name;
            target.DarkLogoId = source.DarkLogoId;
            target.DarkLogoFileType = source.DarkLogoFileType;
            target.DarkLogoMinimalId = source.DarkLogoMinimalId;
            target.DarkLogoMinimalFileType = source.DarkLogoMinimalFileType;
            target.LightLogoId = source.LightLogoId;
            target.LightLogoFileType = source.LightLogoFileType;
            target.LightLogoMinimalId = source.LightLogoMinimalId;
            target.LightLogoMinimalFileType = source.LightLogoMinimalFileType;
            target.CustomCssId = source.CustomCssId;

            if (source.Edition != null)
            {
                target.Edition = MapToEditionInfoDto(source.Edition);
            }
            else
            {
                target.Edition = null;
            }

            target.SubscriptionEndDateUtc = source.SubscriptionEndDateUtc;
            target.IsInTrialPeriod = source.IsInTrialPeriod;
            target.SubscriptionPaymentType = source.SubscriptionPaymentType;
            target.CreationTime = source.CreationTime;
            target.Id = source.Id;
            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.Sessions.Dto.TenantLoginInfoDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.Sessions.Dto.TenantLoginInfoDto" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(Tenant source, TenantLoginInfoDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.TenancyName = source.TenancyName;
            destination.Name = source.Name;
            destination.DarkLogoId = source.DarkLogoId;
            destination.DarkLogoFileType = source.DarkLogoFileType;
            destination.DarkLogoMinimalId = source.DarkLogoMinimalId;
            destination.DarkLogoMinimalFileType = source.DarkLogoMinimalFileType;
            destination.LightLogoId = source.LightLogoId;
            destination.LightLogoFileType = source.LightLogoFileType;
            destination.LightLogoMinimalId = source.LightLogoMinimalId;
            destination.LightLogoMinimalFileType = source.LightLogoMinimalFileType;
            destination.CustomCssId = source.CustomCssId;

            if (source.Edition != null)
            {
                destination.Edition = MapToEditionInfoDto(source.Edition);
            }
            else
            {
                destination.Edition = null;
            }

            destination.SubscriptionEndDateUtc = source.SubscriptionEndDateUtc;
            destination.IsInTrialPeriod = source.IsInTrialPeriod;
            destination.SubscriptionPaymentType = source.SubscriptionPaymentType;
            destination.CreationTime = source.CreationTime;
            destination.Id = source.Id;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private EditionInfoDto MapToEditionInfoDto(Edition source)
        {
            var target = new EditionInfoDto
            {
                DisplayName = source.DisplayName,
                Id = source.Id
            };

            return target;
        }
    }
}
