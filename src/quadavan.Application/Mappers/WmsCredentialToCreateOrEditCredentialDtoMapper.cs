/*
 * Copies a WmsCredential entity into a CreateOrEditCredentialDto, either fresh or in place. The
 * public overloads simply call partial methods whose bodies Mapperly supplies from matching
 * property names.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class WmsCredentialToCreateOrEditCredentialDtoMapper : MapperBase<WmsCredential, CreateOrEditCredentialDto>
    {
        public override CreateOrEditCredentialDto Map(WmsCredential source)
        {
            return MapInternal(source);
        }

        public override void Map(WmsCredential source, CreateOrEditCredentialDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Id is paired explicitly for the new-DTO path only. When filling an existing DTO, Id is
        /// matched by name.
        /// </summary>
        [MapProperty(nameof(WmsCredential.Id), nameof(CreateOrEditCredentialDto.Id))]
        private partial CreateOrEditCredentialDto MapInternal(WmsCredential source);

        private partial void MapInternal(WmsCredential source, CreateOrEditCredentialDto destination);
    }
}
