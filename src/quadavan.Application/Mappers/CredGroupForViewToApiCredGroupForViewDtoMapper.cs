/*
 * Turns a CredGroupForViewDto into an ApiCredGroupForViewDto. Both Map overrides are declared
 * partial, so Mapperly implements the base-class methods directly from matching property names,
 * with no wrapper in between.
 */
using Riok.Mapperly.Abstractions;
using Abp.Extensions;
using Abp.Collections.Extensions;
using Abp.Dependency;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CredGroupForViewToApiCredGroupForViewDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.CredGroupForViewDto, quadavan.Entities.Dtos.ApiCredGroupForViewDto>
    {
        public override partial quadavan.Entities.Dtos.ApiCredGroupForViewDto Map (quadavan.Entities.Dtos.CredGroupForViewDto source);
        public override partial void Map (quadavan.Entities.Dtos.CredGroupForViewDto source, quadavan.Entities.Dtos.ApiCredGroupForViewDto destination);
    }
}
