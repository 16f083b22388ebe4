/*
 * Maps NacAssignedRasDto to NacAssignedRasData via Mapperly-generated code, matching property
 * names without regard to case.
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
    public partial class NacAssignedRasDtoToNacAssignedRasDataMapper : MapperBase<NacAssignedRasDto, NacAssignedRasData>
    {
        /// <summary>
        /// Returns a new instance; a null source property bound for a non-nullable target does not
        /// throw.
        /// </summary>
        public override partial NacAssignedRasData Map(NacAssignedRasDto source);

        /// <summary>
        /// In-place variant; target properties with no match keep their current values.
        /// </summary>
        public override partial void Map(NacAssignedRasDto source, NacAssignedRasData destination);



    }
}
