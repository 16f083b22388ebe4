/*
 * Copies a NacRegionDto into NacRegionData with Mapperly, pairing properties by case-insensitive
 * name and ignoring members without a counterpart.
 */
using Abp.Mapperly;
using Riok.Mapperly.Abstractions;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Mappers
{
    [Mapper(
       RequiredMappingStrategy = RequiredMappingStrategy.None,
       PropertyNameMappingStrategy = PropertyNameMappingStrategy.CaseInsensitive,
       ThrowOnPropertyMappingNullMismatch = false,
       ThrowOnMappingNullMismatch = false,
       UseDeepCloning = true
   )]
    public partial class NacRegionDtoToNacRegionDataMapper : MapperBase<NacRegionDto, NacRegionData>
    {
        /// <summary>
        /// Allocates a new result; nested references are deep-cloned.
        /// </summary>
        public override partial NacRegionData Map(NacRegionDto source);

        /// <summary>
        /// Updates the given instance; unmatched fields stay as they were.
        /// </summary>
        public override partial void Map(NacRegionDto source, NacRegionData destination);



    }
}
