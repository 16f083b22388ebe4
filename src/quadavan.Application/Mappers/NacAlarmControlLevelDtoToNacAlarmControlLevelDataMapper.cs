/*
 * Converts a NacAlarmControlLevelDto into NacAlarmControlLevelData using Mapperly; unmatched
 * members produce no build diagnostic, and null mismatches do not throw.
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
    public partial class NacAlarmControlLevelDtoToNacAlarmControlLevelDataMapper : MapperBase<NacAlarmControlLevelDto, NacAlarmControlLevelData>
    {
        /// <summary>
        /// Allocates a new data object and deep-clones any nested references.
        /// </summary>
        public override partial NacAlarmControlLevelData Map(NacAlarmControlLevelDto source);

        /// <summary>
        /// Overwrites the name-matched properties of the given object and leaves the others
        /// untouched.
        /// </summary>
        public override partial void Map(NacAlarmControlLevelDto source, NacAlarmControlLevelData destination);



    }
}
