/*
 * Converts a RegionDto to a RegionControlDto via Mapperly; both are DTOs, and their properties are
 * paired by case-insensitive name.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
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
    public partial class RegionDtoToRegionControlDtoMapper : MapperBase<RegionDto, RegionControlDto>
    {
        /// <summary>
        /// Creates a new RegionControlDto with deep-cloned nested values.
        /// </summary>
        public override partial RegionControlDto Map(RegionDto source);

        /// <summary>
        /// Fills an existing instance and keeps its unmatched properties.
        /// </summary>
        public override partial void Map(RegionDto source, RegionControlDto destination);
    }
}
