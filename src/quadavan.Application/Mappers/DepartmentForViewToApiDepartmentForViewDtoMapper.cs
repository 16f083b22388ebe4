/*
 * Turns a DepartmentForViewDto into an ApiDepartmentForViewDto. Mapperly implements both partial
 * Map overrides itself by copying properties with matching names; one returns a new object, the
 * other fills the destination passed in.
 */
using Abp.Extensions;
using Abp.Collections.Extensions;
using Riok.Mapperly.Abstractions;
using Abp.Dependency;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class DepartmentForViewToApiDepartmentForViewDtoMapper : Abp.Mapperly.MapperBase<quadavan.Entities.Dtos.DepartmentForViewDto, quadavan.Entities.Dtos.ApiDepartmentForViewDto>
    {
        public override partial quadavan.Entities.Dtos.ApiDepartmentForViewDto Map (quadavan.Entities.Dtos.DepartmentForViewDto source);
        public override partial void Map (quadavan.Entities.Dtos.DepartmentForViewDto source, quadavan.Entities.Dtos.ApiDepartmentForViewDto destination);
    }
}
