/*
 * Copies a Department entity into a DepartmentEditDto, either as a new object or onto an existing
 * one. The two public Map methods delegate to partial methods implemented by Mapperly.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class DepartmentToDepartmentEditDtoMapper : MapperBase<Department, DepartmentEditDto>
    {
        public override DepartmentEditDto Map(Department source)
        {
            return MapInternal(source);
        }

        public override void Map(Department source, DepartmentEditDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Id is declared explicitly here only. The in-place overload still maps Id by name.
        /// </summary>
        [MapProperty(nameof(Department.Id), nameof(DepartmentEditDto.Id))]
        private partial DepartmentEditDto MapInternal(Department source);

        private partial void MapInternal(Department source, DepartmentEditDto destination);
    }
}
