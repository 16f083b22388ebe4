/*
 * Converts a DepartmentEditDto into a Department entity, either new or in place. The public
 * overloads forward to Mapperly partial methods that copy properties with matching names.
 */
using Riok.Mapperly.Abstractions;
using System.Linq.Expressions;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Abp.Mapperly;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class DepartmentEditDtoToDepartmentMapper : MapperBase<DepartmentEditDto, Department>
    {
        public override Department Map(DepartmentEditDto source)
        {
            return MapInternal(source);
        }

        public override void Map(DepartmentEditDto source, Department destination)
        {
            MapInternal(source, destination);
        }

        /// <summary>
        /// Only this overload names the Id pairing. The update overload leaves Id to Mapperly's
        /// default name matching.
        /// </summary>
        [MapProperty(nameof(DepartmentEditDto.Id), nameof(Department.Id))]
        private partial Department MapInternal(DepartmentEditDto source);

        private partial void MapInternal(DepartmentEditDto source, Department destination);
    }
}
