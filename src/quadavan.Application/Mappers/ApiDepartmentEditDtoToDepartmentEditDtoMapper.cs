/*
 * Turns an ApiDepartmentEditDto into a DepartmentEditDto. Mapperly generates the mapping into the
 * partial MapInternal methods, and the Map overrides expose it through the MapperBase contract,
 * one returning a new DepartmentEditDto and one updating a given instance.
 */
using Abp.Collections.Extensions;
using Riok.Mapperly.Abstractions;
using Abp.Dependency;
using Abp.Extensions;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class ApiDepartmentEditDtoToDepartmentEditDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.ApiDepartmentEditDto, quadavan.Entities.Dtos.DepartmentEditDto>
    {
        private partial quadavan.Entities.Dtos.DepartmentEditDto MapInternal (quadavan.Entities.Dtos.ApiDepartmentEditDto source);
        private partial void MapInternal (quadavan.Entities.Dtos.ApiDepartmentEditDto source, quadavan.Entities.Dtos.DepartmentEditDto destination);
        /// <summary>
        /// Adds nothing beyond the generated copy.
        /// </summary>
        public override quadavan.Entities.Dtos.DepartmentEditDto Map (quadavan.Entities.Dtos.ApiDepartmentEditDto source)
        {
            return MapInternal(source);
        }

        public override void Map (quadavan.Entities.Dtos.ApiDepartmentEditDto source, quadavan.Entities.Dtos.DepartmentEditDto destination)
        {
            MapInternal(source, destination);
        }
    }
}
