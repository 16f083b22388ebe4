/*
 * Builds a DepartmentForViewDto from a Department, either fresh or by filling an existing DTO.
 * Each public overload calls a Mapperly partial method that pairs properties by name.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class DepartmentToDepartmentForViewDtoMapper : MapperBase<Department, DepartmentForViewDto>
    {
        public override DepartmentForViewDto Map(Department source)
        {
            return MapInternal(source);
        }

        public override void Map(Department source, DepartmentForViewDto destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// The Id attribute applies to this new-object path alone. The overload below relies on
        /// matching names for Id.
        /// </summary>
        [MapProperty(nameof(Department.Id), nameof(DepartmentForViewDto.Id))]
        private partial DepartmentForViewDto MapInternal(Department source);

        private partial void MapInternal(Department source, DepartmentForViewDto destination);
    }
}
