/*
 * Converts a NacDoorLiftReaderDto to NacDoorLiftReaderData with Mapperly; members that lack a
 * counterpart on either side are tolerated without build diagnostics.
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
    public partial class NacDoorLiftReaderDtoToNacDoorLiftReaderDataMapper : MapperBase<NacDoorLiftReaderDto, NacDoorLiftReaderData>
    {
        /// <summary>
        /// Builds a new data object, deep-cloning reference-type members rather than copying the
        /// references.
        /// </summary>
        public override partial NacDoorLiftReaderData Map(NacDoorLiftReaderDto source);

        /// <summary>
        /// Updates an existing object, assigning only the properties matched by name.
        /// </summary>
        public override partial void Map(NacDoorLiftReaderDto source, NacDoorLiftReaderData destination);



    }
}
