/*
 * Copies a TenantEditDto onto a Tenant. Here the MapperBase overrides are themselves declared
 * partial, so there is no forwarding step and Mapperly writes their bodies directly from the
 * attributes on each one.
 */
using Riok.Mapperly.Abstractions;
using quadavan.MultiTenancy;
using quadavan.MultiTenancy.Dto;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class TenantEditDtoToTenantMapper : MapperBase<TenantEditDto, Tenant>
    {
        /// <summary>
        /// Builds a new Tenant. The seven listed members, including ConnectionString, IsActive and
        /// the subscription and trial fields, are each assigned from the dto member of the same
        /// name.
        /// </summary>
        [MapProperty(nameof(TenantEditDto.Id),
            nameof(Tenant.Id))]
        [MapProperty(nameof(TenantEditDto.TenancyName),
            nameof(Tenant.TenancyName))]
        [MapProperty(nameof(TenantEditDto.Name),
            nameof(Tenant.Name))]
        [MapProperty(nameof(TenantEditDto.ConnectionString),
            nameof(Tenant.ConnectionString))]
        [MapProperty(nameof(TenantEditDto.IsActive),
            nameof(Tenant.IsActive))]
        [MapProperty(nameof(TenantEditDto.SubscriptionEndDateUtc),
            nameof(Tenant.SubscriptionEndDateUtc))]
        [MapProperty(nameof(TenantEditDto.IsInTrialPeriod),
            nameof(Tenant.IsInTrialPeriod))]
        public override partial Tenant Map(TenantEditDto source);

        /// <summary>
        /// Writes onto an existing Tenant, so its members with no dto counterpart keep their
        /// current values. This attribute list must be edited together with the one above so that
        /// both paths copy the same seven members.
        /// </summary>
        [MapProperty(nameof(TenantEditDto.Id),
            nameof(Tenant.Id))]
        [MapProperty(nameof(TenantEditDto.TenancyName),
            nameof(Tenant.TenancyName))]
        [MapProperty(nameof(TenantEditDto.Name),
            nameof(Tenant.Name))]
        [MapProperty(nameof(TenantEditDto.ConnectionString),
            nameof(Tenant.ConnectionString))]
        [MapProperty(nameof(TenantEditDto.IsActive),
            nameof(Tenant.IsActive))]
        [MapProperty(nameof(TenantEditDto.SubscriptionEndDateUtc),
            nameof(Tenant.SubscriptionEndDateUtc))]
        [MapProperty(nameof(TenantEditDto.IsInTrialPeriod),
            nameof(Tenant.IsInTrialPeriod))]
        public override partial void Map(TenantEditDto source, Tenant destination);
    }
}
