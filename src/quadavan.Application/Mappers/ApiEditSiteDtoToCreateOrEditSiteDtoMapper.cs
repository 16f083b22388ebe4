/*
 * Turns an ApiEditSiteDto into a CreateOrEditSiteDto. Mapperly generates both partial MapInternal
 * methods from matching property names; Map returns a fresh CreateOrEditSiteDto and the
 * two-argument Map overwrites an existing one, each by a single forwarding call.
 */
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Extensions;
using Riok.Mapperly.Abstractions;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class ApiEditSiteDtoToCreateOrEditSiteDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.ApiEditSiteDto, quadavan.Entities.Dtos.CreateOrEditSiteDto>
    {
        private partial quadavan.Entities.Dtos.CreateOrEditSiteDto MapInternal (quadavan.Entities.Dtos.ApiEditSiteDto source);
        /// <summary>
        /// Generated counterpart that changes destination rather than creating it.
        /// </summary>
        private partial void MapInternal (quadavan.Entities.Dtos.ApiEditSiteDto source, quadavan.Entities.Dtos.CreateOrEditSiteDto destination);
        public override quadavan.Entities.Dtos.CreateOrEditSiteDto Map (quadavan.Entities.Dtos.ApiEditSiteDto source)
        {
            return MapInternal(source);
        }

        public override void Map (quadavan.Entities.Dtos.ApiEditSiteDto source, quadavan.Entities.Dtos.CreateOrEditSiteDto destination)
        {
            MapInternal(source, destination);
        }
    }
}
