/*
 * Copies a NacAssignedDgpDto into NacAssignedDgpData with code that Mapperly generates at build
 * time from the attribute settings above the class.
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
    public partial class NacAssignedDgpDtoToNacAssignedDgpDataMapper : MapperBase<NacAssignedDgpDto, NacAssignedDgpData>
    {
        /// <summary>
        /// Produces a separate object, so later edits to the DTO's nested values do not reach it.
        /// </summary>
        public override partial NacAssignedDgpData Map(NacAssignedDgpDto source);

        /// <summary>
        /// Writes onto a caller-supplied instance instead of allocating one.
        /// </summary>
        public override partial void Map(NacAssignedDgpDto source, NacAssignedDgpData destination);
    }
}
