/*
 * Maps a CreateOrEditCredGroupDto to a CredentialGroup entity through Mapperly-generated code,
 * pairing properties by case-insensitive name.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers
{
    [Mapper(
       RequiredMappingStrategy = RequiredMappingStrategy.None,
       PropertyNameMappingStrategy = PropertyNameMappingStrategy.CaseInsensitive,
       ThrowOnPropertyMappingNullMismatch = false,
       ThrowOnMappingNullMismatch = false,
       UseDeepCloning = true
   )]
    public partial class CreateOrEditCredGroupDtoToCredentialGroupMapper : MapperBase<CreateOrEditCredGroupDto, CredentialGroup>
    {
        /// <summary>
        /// Returns a new entity; nested reference values are deep-cloned, not shared with the DTO.
        /// </summary>
        public override partial CredentialGroup Map(CreateOrEditCredGroupDto source);

        /// <summary>
        /// Fills an existing entity; target properties without a source match keep their values.
        /// </summary>
        public override partial void Map(CreateOrEditCredGroupDto source, CredentialGroup destination);
    }
}
