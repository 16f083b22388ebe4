/*
 * Turns a NacLiftControlLevelDto into NacLiftControlLevelData using Mapperly, which emits the
 * method bodies at build time from the attribute options.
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
    public partial class NacLiftControlLevelDtoToNacLiftControlLevelDataMapper : MapperBase<NacLiftControlLevelDto, NacLiftControlLevelData>
    {
        /// <summary>
        /// New-instance overload; nested references are cloned, so the DTO can change afterwards
        /// without affecting the result.
        /// </summary>
        public override partial NacLiftControlLevelData Map(NacLiftControlLevelDto source);

        /// <summary>
        /// Fills a given instance and touches only the name-matched properties.
        /// </summary>
        public override partial void Map(NacLiftControlLevelDto source, NacLiftControlLevelData destination);



    }
}
