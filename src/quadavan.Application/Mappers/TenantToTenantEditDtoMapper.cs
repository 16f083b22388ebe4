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
    /// Mapper for mapping <see cref="T:quadavan.MultiTenancy.Tenant" /> to <see cref="T:quadavan.MultiTenancy.Dto.TenantEditDto" />.
    /// </summary>
    public class TenantToTenantEditDtoMapper : MapperBase<Tenant, TenantEditDto>
    {
        /// <summary>
        /// Map <see cref="Tenant" /> to a new <see cref="T:quadavan.MultiTenancy.Dto.TenantEditDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <returns>Created <see cref="T:quadavan.MultiTenancy.Dto.TenantEditDto" />.</returns>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull(nameof(source))]
        public override TenantEditDto Map(Tenant source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new TenantEditDto
            {
                TenancyName = source.TenancyName,
                Name = source.Name,
                ConnectionString = source.ConnectionString,
                EditionId = source.EditionId,
                IsActive = source.IsActive,
                SubscriptionEndDateUtc = source.SubscriptionEndDateUtc,
                IsInTrialPeriod = source.IsInTrialPeriod,
                Id = source.Id
            };

            return target;
        }

        /// <summary>
        /// Map <paramref name="source"/> to <see cref="T:quadavan.MultiTenancy.Dto.TenantEditDto" />.
        /// </summary>
        /// <param name="source">Source <see cref="Tenant" /> value.</param>
        /// <param name="destination">Destination <see cref="T:quadavan.MultiTenancy.Dto.TenantEditDto" /> value.</param>
        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        public override void Map(Tenant source, TenantEditDto destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.TenancyName = source.TenancyName;
            destination.Name = source.Name;
            destination.ConnectionString = source.ConnectionString;
            destination.EditionId = source.EditionId;
            destination.IsActive = source.IsActive;
            destination.SubscriptionEndDateUtc = source.SubscriptionEndDateUtc;
            destination.IsInTrialPeriod = source.IsInTrialPeriod;
            destination.Id = source.Id;
        }
    }
}
