/*
 * Turns a RegionDto into an ApiRegionDto. The two Map overrides are partial, so Mapperly generates
 * them directly from same-named properties, either returning a new object or filling the given
 * one.
 */
using Riok.Mapperly.Abstractions;
using Abp.Dependency;
using Abp.Collections.Extensions;
using Abp.Extensions;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class RegionToApiRegionDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.RegionDto, quadavan.Entities.Dtos.ApiRegionDto>
    {
        public override partial quadavan.Entities.Dtos.ApiRegionDto Map (quadavan.Entities.Dtos.RegionDto source);
        public override partial void Map (quadavan.Entities.Dtos.RegionDto source, quadavan.Entities.Dtos.ApiRegionDto destination);
    }
}
