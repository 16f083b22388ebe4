/*
 * Projects a Tenant into a CurrentTenantInfoDto, the reverse of
 * CurrentTenantInfoDtoToTenantMapper. Mapperly generates the bodies of both partial overrides.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Accounts.Dto;
using quadavan.MultiTenancy;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class TenantToCurrentTenantInfoDtoMapper : MapperBase<Tenant, CurrentTenantInfoDto>
    {
        /// <summary>
        /// The first attribute names its source through CurrentTenantInfoDto and its target through
        /// Tenant. Because nameof yields only the member name "Id", this still maps Tenant.Id to
        /// the dto's Id.
        /// </summary>
        [MapProperty(nameof(CurrentTenantInfoDto.Id),
            nameof(Tenant.Id))]
        [MapProperty(nameof(Tenant.TenancyName),
            nameof(CurrentTenantInfoDto.TenancyName))]
        [MapProperty(nameof(Tenant.Name),
            nameof(CurrentTenantInfoDto.Name))]
        public override partial CurrentTenantInfoDto Map(Tenant source);

        [MapProperty(nameof(CurrentTenantInfoDto.Id),
            nameof(Tenant.Id))]
        [MapProperty(nameof(Tenant.TenancyName),
            nameof(CurrentTenantInfoDto.TenancyName))]
        [MapProperty(nameof(Tenant.Name),
            nameof(CurrentTenantInfoDto.Name))]
        public override partial void Map(Tenant source, CurrentTenantInfoDto destination);
    }
}
