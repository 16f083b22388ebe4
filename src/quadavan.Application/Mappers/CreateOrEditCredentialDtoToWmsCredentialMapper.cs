/*
 * Maps a CreateOrEditCredentialDto onto a WmsCredential entity, either building a new one or
 * overwriting an existing one. The public overloads delegate to partial methods that Mapperly
 * implements.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CreateOrEditCredentialDtoToWmsCredentialMapper : MapperBase<CreateOrEditCredentialDto, WmsCredential>
    {
        public override WmsCredential Map(CreateOrEditCredentialDto source)
        {
            return MapInternal(source);
        }

        public override void Map(CreateOrEditCredentialDto source, WmsCredential destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Id is paired explicitly only for the new-entity path. When updating an existing entity,
        /// Id goes through Mapperly's name matching like any other property.
        /// </summary>
        [MapProperty(nameof(CreateOrEditCredentialDto.Id), nameof(WmsCredential.Id))]
        private partial WmsCredential MapInternal(CreateOrEditCredentialDto source);

        private partial void MapInternal(CreateOrEditCredentialDto source, WmsCredential destination);
    }
}
