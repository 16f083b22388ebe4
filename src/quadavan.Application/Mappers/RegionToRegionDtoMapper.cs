/*
 * Maps a Region entity to a RegionDto through Mapperly-generated code that matches property names
 * case-insensitively.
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
    public partial class RegionToRegionDtoMapper : MapperBase<Region, RegionDto>
    {
        /// <summary>
        /// Deep cloning keeps the returned DTO from sharing nested objects with the entity.
        /// </summary>
        public override partial RegionDto Map(Region source);

        /// <summary>
        /// Copies onto an existing DTO; unmatched properties are left alone.
        /// </summary>
        public override partial void Map(Region source, RegionDto destination);
    }
}
