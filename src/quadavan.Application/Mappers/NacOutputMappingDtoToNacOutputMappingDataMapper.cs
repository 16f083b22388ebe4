/*
 * Maps NacOutputMappingDto to NacOutputMappingData through Mapperly-generated code, with
 * case-insensitive name matching and no exceptions on null mismatches.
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
    public partial class NacOutputMappingDtoToNacOutputMappingDataMapper : MapperBase<NacOutputMappingDto, NacOutputMappingData>
    {
        /// <summary>
        /// Returns a separate object whose nested values are clones of the DTO's.
        /// </summary>
        public override partial NacOutputMappingData Map(NacOutputMappingDto source);

        /// <summary>
        /// In-place overload for a target instance that already exists.
        /// </summary>
        public override partial void Map(NacOutputMappingDto source, NacOutputMappingData destination);



    }
}
