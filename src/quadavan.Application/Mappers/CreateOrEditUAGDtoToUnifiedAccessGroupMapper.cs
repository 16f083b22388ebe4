/*
 * Maps a CreateOrEditUAGDto onto a UnifiedAccessGroup, either creating a new entity or writing
 * into an existing one. Both public Map methods just call partial methods whose bodies Mapperly
 * supplies.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CreateOrEditUAGDtoToUnifiedAccessGroupMapper : MapperBase<CreateOrEditUAGDto, UnifiedAccessGroup>
    {
        public override UnifiedAccessGroup Map(CreateOrEditUAGDto source)
        {
            return MapInternal(source);
        }

        public override void Map(CreateOrEditUAGDto source, UnifiedAccessGroup destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// The explicit Id mapping sits only on the new-object overload. The in-place overload
        /// pairs Id through ordinary same-name matching.
        /// </summary>
        [MapProperty(nameof(CreateOrEditUAGDto.Id), nameof(UnifiedAccessGroup.Id))]
        private partial UnifiedAccessGroup MapInternal(CreateOrEditUAGDto source);

        private partial void MapInternal(CreateOrEditUAGDto source, UnifiedAccessGroup destination);
    }
}
