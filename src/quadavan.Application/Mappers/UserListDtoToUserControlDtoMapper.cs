/*
 * Converts a UserListDto into a UserControlDto with Mapperly, pairing properties by
 * case-insensitive name; unmapped members cause no build diagnostic.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Authorization.Users.Dto;

namespace quadavan.Mappers
{
    [Mapper(
       RequiredMappingStrategy = RequiredMappingStrategy.None,
       PropertyNameMappingStrategy = PropertyNameMappingStrategy.CaseInsensitive,
       ThrowOnPropertyMappingNullMismatch = false,
       ThrowOnMappingNullMismatch = false,
       UseDeepCloning = true
   )]
    public partial class UserListDtoToUserControlDtoMapper : MapperBase<UserListDto, UserControlDto>
    {
        /// <summary>
        /// Returns a new DTO; mapping a null property onto a non-nullable one does not throw.
        /// </summary>
        public override partial UserControlDto Map(UserListDto source);

        /// <summary>
        /// Writes onto an existing DTO and updates only the matched properties.
        /// </summary>
        public override partial void Map(UserListDto source, UserControlDto destination);
    }
}
