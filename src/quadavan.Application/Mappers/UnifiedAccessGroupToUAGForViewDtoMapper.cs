/*
 * Produces a UAGForViewDto from a UnifiedAccessGroup, either as a new object or by updating an
 * existing one. Both public Map methods delegate to Mapperly partial methods.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UnifiedAccessGroupToUAGForViewDtoMapper : MapperBase<UnifiedAccessGroup, UAGForViewDto>
    {
        public override UAGForViewDto Map(UnifiedAccessGroup source)
        {
            return MapInternal(source);
        }

        public override void Map(UnifiedAccessGroup source, UAGForViewDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Only this overload states the Id mapping. The update overload pairs Id by name like
        /// every other property.
        /// </summary>
        [MapProperty(nameof(UnifiedAccessGroup.Id), nameof(UAGForViewDto.Id))]
        private partial UAGForViewDto MapInternal(UnifiedAccessGroup source);

        private partial void MapInternal(UnifiedAccessGroup source, UAGForViewDto destination);
    }
}
