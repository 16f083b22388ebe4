using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Localization;
using Abp.Mapperly;
using Abp.MultiTenancy;
using Abp.Notifications;
using quadavan.Authorization;
using quadavan.MultiTenancy;
using quadavan.MultiTenancy.Dto;

namespace quadavan.Mappers
{
    /// <summary>
    /// Mapper for mapping <see cref="T:quadavan.MultiTenancy.Tenant" /> to <see cref="T:quadavan.MultiTenancy.Dto.TenantListDto" />.
    /// </summary>
    public class TenantToTenantListDtoMapper : MapperBase<Tenant, TenantListDto>
    {
        /// <summary>
        /// Map <see cref="Tenant" /> to a new <see cref="T:quadavan.MultiTenancy.Dto.TenantListDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.MultiTenancy.Dto.TenantListDto" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override TenantListDto Map(Tenant source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new TenantListDto
            {
                TenancyName = source.TenancyName,
                Name = source.Name,
                EditionDisplayName = source.Edition?.DisplayName,
                ConnectionString = source.ConnectionString,
                IsActive = source.IsActive,
                CreationTime = source.CreationTime,
                SubscriptionEndDateUtc = source.SubscriptionEndDateUtc,
                EditionId = source.EditionId,
                IsInTrialPeriod = source.IsInTrialPeriod,
                Id = source.Id
            };

            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.MultiTenancy.Dto.TenantListDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.MultiTenancy.Dto.TenantListDto" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(Tenant source, TenantListDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.TenancyName = source.TenancyName;
            destination.Name = source.Name;
            destination.EditionDisplayName = source.Edition?.DisplayName;
            destination.ConnectionString = source.ConnectionString;
            destination.IsActive = source.IsActive;
            destination.CreationTime = source.CreationTime;
            destination.SubscriptionEndDateUtc = source.SubscriptionEndDateUtc;
            destination.EditionId = source.EditionId;
            destination.IsInTrialPeriod = source.IsInTrialPeriod;
            destination.Id = source.Id;
        }
    }
}
