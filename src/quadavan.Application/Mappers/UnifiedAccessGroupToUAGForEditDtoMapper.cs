/*
 * Converts a UnifiedAccessGroup entity into a UAGForEditDto, either new or in place. The public
 * overloads hand off to partial methods that Mapperly implements from same-named properties.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class UnifiedAccessGroupToUAGForEditDtoMapper : MapperBase<UnifiedAccessGroup, UAGForEditDto>
    {
        public override UAGForEditDto Map(UnifiedAccessGroup source)
        {
            return MapInternal(source);
        }

        public override void Map(UnifiedAccessGroup source, UAGForEditDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// The explicit Id pairing covers only this overload. The in-place version maps Id through
        /// name matching.
        /// </summary>
        [MapProperty(nameof(UnifiedAccessGroup.Id), nameof(UAGForEditDto.Id))]
        private partial UAGForEditDto MapInternal(UnifiedAccessGroup source);

        private partial void MapInternal(UnifiedAccessGroup source, UAGForEditDto destination);
    }
}
