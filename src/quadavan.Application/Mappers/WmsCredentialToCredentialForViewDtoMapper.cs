/*
 * Converts a WmsCredential entity into a CredentialForViewDto, either new or in place, through
 * Mapperly partial methods behind the two public overloads.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class WmsCredentialToCredentialForViewDtoMapper : MapperBase<WmsCredential, CredentialForViewDto>
    {
        public override CredentialForViewDto Map(WmsCredential source)
        {
            return MapInternal(source);
        }

        public override void Map(WmsCredential source, CredentialForViewDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// LastModificationTime is renamed to LastModified, so the time an entity was last changed
        /// appears under the DTO's name. Other properties pair by name.
        /// </summary>
        [MapProperty(nameof(WmsCredential.LastModificationTime), nameof(CredentialForViewDto.LastModified))]
        private partial CredentialForViewDto MapInternal(WmsCredential source);

        /// <summary>
        /// The rename has to be repeated on this overload, because Mapperly reads mapping
        /// attributes per method.
        /// </summary>
        [MapProperty(nameof(WmsCredential.LastModificationTime), nameof(CredentialForViewDto.LastModified))]
        private partial void MapInternal(WmsCredential source, CredentialForViewDto destination);
    }
}
