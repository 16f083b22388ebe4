/*
 * Turns a MELLALIOForViewDto into an ApiMELLALIOForViewDto. The generated MapInternal methods do
 * all the copying, and the Map overrides wrap them so the class meets the MapperBase contract, one
 * building a new object and one writing into an existing destination.
 */
using Riok.Mapperly.Abstractions;
using Abp.Extensions;
using Abp.Dependency;
using Abp.Collections.Extensions;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class MELLALIOForViewToApiMELLALIOForViewDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.MELLALIOForViewDto, quadavan.Entities.Dtos.ApiMELLALIOForViewDto>
    {
        /// <summary>
        /// Mapperly supplies this body by copying the properties whose names match between
        /// MELLALIOForViewDto and ApiMELLALIOForViewDto.
        /// </summary>
        private partial quadavan.Entities.Dtos.ApiMELLALIOForViewDto MapInternal (quadavan.Entities.Dtos.MELLALIOForViewDto source);
        /// <summary>
        /// Generated in-place variant; destination properties without a match on the source keep
        /// their current values.
        /// </summary>
        private partial void MapInternal (quadavan.Entities.Dtos.MELLALIOForViewDto source, quadavan.Entities.Dtos.ApiMELLALIOForViewDto destination);
        public override quadavan.Entities.Dtos.ApiMELLALIOForViewDto Map (quadavan.Entities.Dtos.MELLALIOForViewDto source)
        {
            return MapInternal(source);
        }

        public override void Map (quadavan.Entities.Dtos.MELLALIOForViewDto source, quadavan.Entities.Dtos.ApiMELLALIOForViewDto destination)
        {
            MapInternal(source, destination);
        }
    }
}
