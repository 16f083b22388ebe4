/*
 * Maps NacInputMappingDto to NacInputMappingData through Mapperly-generated code using the shared
 * settings: case-insensitive names, no exceptions on null mismatches, and deep cloning.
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
    public partial class NacInputMappingDtoToNacInputMappingDataMapper : MapperBase<NacInputMappingDto, NacInputMappingData>
    {
        /// <summary>
        /// Nested objects in the result are cloned, not shared with the DTO.
        /// </summary>
        public override partial NacInputMappingData Map(NacInputMappingDto source);

        /// <summary>
        /// Copies onto an existing instance; properties without a match are left as they were.
        /// </summary>
        public override partial void Map(NacInputMappingDto source, NacInputMappingData destination);



    }
}
