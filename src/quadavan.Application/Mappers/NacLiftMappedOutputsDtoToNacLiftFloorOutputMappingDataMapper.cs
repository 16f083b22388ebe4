/*
 * Converts NacLiftMappedOutputsDto into NacLiftFloorOutputMappingData via Mapperly; only
 * properties with case-insensitively equal names are copied, and unmatched ones raise no build
 * diagnostic.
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
    public partial class NacLiftMappedOutputsDtoToNacLiftFloorOutputMappingDataMapper : MapperBase<NacLiftMappedOutputsDto, NacLiftFloorOutputMappingData>
    {
        /// <summary>
        /// Creates a new target and deep-clones its reference members.
        /// </summary>
        public override partial NacLiftFloorOutputMappingData Map(NacLiftMappedOutputsDto source);

        /// <summary>
        /// Writes onto a supplied target and leaves unmatched properties unchanged.
        /// </summary>
        public override partial void Map(NacLiftMappedOutputsDto source, NacLiftFloorOutputMappingData destination);



    }
}
