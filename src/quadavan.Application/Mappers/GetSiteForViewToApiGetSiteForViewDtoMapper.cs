/*
 * Turns a GetSiteForViewDto into an ApiGetSiteForViewDto. Mapperly implements both partial Map
 * overrides directly by copying properties with matching names, either into a new object or into
 * one the caller supplies.
 */
using Riok.Mapperly.Abstractions;
using Abp.Extensions;
using Abp.Dependency;
using Abp.Collections.Extensions;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class GetSiteForViewToApiGetSiteForViewDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.GetSiteForViewDto, quadavan.Entities.Dtos.ApiGetSiteForViewDto>
    {
        public override partial quadavan.Entities.Dtos.ApiGetSiteForViewDto Map (quadavan.Entities.Dtos.GetSiteForViewDto source);
        public override partial void Map (quadavan.Entities.Dtos.GetSiteForViewDto source, quadavan.Entities.Dtos.ApiGetSiteForViewDto destination);
    }
}
