/*
 * Turns a CreateOrEditCredentialDto back into an ApiCreateOrEditCredentialDto, the opposite
 * direction of ApiCreateOrEditCredentialDtoToCreateOrEditCredentialDtoMapper. Mapperly writes the
 * partial MapInternal bodies from same-named properties, and both Map overrides only forward to
 * them.
 */
using Riok.Mapperly.Abstractions;
using Abp.Dependency;
using Abp.Collections.Extensions;
using Abp.Extensions;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CreateOrEditCredentialDtoToApiCreateOrEditCredentialDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.CreateOrEditCredentialDto, quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto>
    {
        private partial quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto MapInternal (quadavan.Entities.Dtos.CreateOrEditCredentialDto source);
        private partial void MapInternal (quadavan.Entities.Dtos.CreateOrEditCredentialDto source, quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto destination);
        public override quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto Map (quadavan.Entities.Dtos.CreateOrEditCredentialDto source)
        {
            return MapInternal(source);
        }

        public override void Map (quadavan.Entities.Dtos.CreateOrEditCredentialDto source, quadavan.Entities.Dtos.ApiCreateOrEditCredentialDto destination)
        {
            // Destination properties with no matching source property are left untouched.
            MapInternal(source, destination);
        }
    }
}
