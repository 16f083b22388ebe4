/*
 * Maps NacLiftMappedInputsDto onto NacLiftFloorInputMappingData; because the type names differ,
 * only properties whose names match case-insensitively are carried over, and no diagnostic flags
 * the rest.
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
    public partial class NacLiftMappedInputsDtoToNacLiftFloorInputMappingDataMapper : MapperBase<NacLiftMappedInputsDto, NacLiftFloorInputMappingData>
    {
        /// <summary>
        /// Returns a new object with deep-cloned nested values.
        /// </summary>
        public override partial NacLiftFloorInputMappingData Map(NacLiftMappedInputsDto source);

        /// <summary>
        /// Updates an existing object; unmatched properties keep their values.
        /// </summary>
        public override partial void Map(NacLiftMappedInputsDto source, NacLiftFloorInputMappingData destination);



    }
}
