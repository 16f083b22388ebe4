/*
 * Turns an ApiEditRegionDto into a CreateOrEditRegionDto. Mapperly fills in the partial
 * MapInternal methods by matching property names, and the two Map overrides delegate straight to
 * them, so giving a property the same name on both types is enough to have it copied.
 */
using Abp.Extensions;
using Riok.Mapperly.Abstractions;
using Abp.Collections.Extensions;
using Abp.Dependency;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class ApiEditRegionDtoToCreateOrEditRegionDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.ApiEditRegionDto, quadavan.Entities.Dtos.CreateOrEditRegionDto>
    {
        private partial quadavan.Entities.Dtos.CreateOrEditRegionDto MapInternal (quadavan.Entities.Dtos.ApiEditRegionDto source);
        private partial void MapInternal (quadavan.Entities.Dtos.ApiEditRegionDto source, quadavan.Entities.Dtos.CreateOrEditRegionDto destination);
        public override quadavan.Entities.Dtos.CreateOrEditRegionDto Map (quadavan.Entities.Dtos.ApiEditRegionDto source)
        {
            return MapInternal(source);
        }

        public override void Map (quadavan.Entities.Dtos.ApiEditRegionDto source, quadavan.Entities.Dtos.CreateOrEditRegionDto destination)
        {
            MapInternal(source, destination);
        }
    }
}
