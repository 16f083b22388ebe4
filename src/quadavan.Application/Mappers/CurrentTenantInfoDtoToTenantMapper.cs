/*
 * Maps a CurrentTenantInfoDto back onto a Tenant, and both MapperBase overloads forward to
 * MapInternal methods that Mapperly generates.
 */
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Accounts.Dto;
using quadavan.MultiTenancy;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CurrentTenantInfoDtoToTenantMapper : MapperBase<CurrentTenantInfoDto, Tenant>
    {
        public override Tenant Map(CurrentTenantInfoDto source)
        {
            return MapInternal(source);
        }

        public override void Map(CurrentTenantInfoDto source, Tenant destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// This method has no attributes, so it relies only on Mapperly matching members by name.
        /// The in-place overload below lists Id, TenancyName and Name explicitly.
        /// </summary>
        private partial Tenant MapInternal(CurrentTenantInfoDto source);

        [MapProperty(nameof(CurrentTenantInfoDto.Id),
            nameof(Tenant.Id))]
        [MapProperty(nameof(CurrentTenantInfoDto.TenancyName),
            nameof(Tenant.TenancyName))]
        [MapProperty(nameof(CurrentTenantInfoDto.Name),
            nameof(Tenant.Name))]
        private partial void MapInternal(CurrentTenantInfoDto source, Tenant destination);
    }
}
