/*
 * Turns an ApiCreateOrEditCredentialDto into a CreateOrEditCredentialDto. Mapperly writes the
 * partial MapInternal bodies by copying properties that share names, and the Map overrides are
 * thin public entry points that forward to them with no extra logic.
 */
using Abp.Extensions;
using Abp.Collections.Extensions;
using Riok.Mapperly.Abstractions;
using Abp.Dependency;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class ApiCreateOrEditCredentialDtoToCreateOrEditCredentialDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto, quadavan.Entities.Dtos.CreateOrEditCredentialDto>
    {
        private partial quadavan.Entities.Dtos.CreateOrEditCredentialDto MapInternal (quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto source);
        /// <summary>
        /// In-place form: the caller owns destination, and only the properties the generator maps
        /// are overwritten.
        /// </summary>
        private partial void MapInternal (quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto source, quadavan.Entities.Dtos.CreateOrEditCredentialDto destination);
        public override quadavan.Entities.Dtos.CreateOrEditCredentialDto Map (quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto source)
        {
            return MapInternal(source);
        }

        public override void Map (quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto source, quadavan.Entities.Dtos.CreateOrEditCredentialDto destination)
        {
            MapInternal(source, destination);
        }
    }
}
