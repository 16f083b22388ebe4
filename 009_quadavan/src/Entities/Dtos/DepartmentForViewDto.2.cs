using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class DepartmentForViewDto : EntityDto, IDepartmentDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public IList<CustomFieldDto> CustomFieldDtos { get; set; }
        public bool Selected { get; set; }
    }

    public class ApiDepartmentForViewDto : EntityDto, IDepartmentDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public IList<CustomFieldDto> CustomFieldDtos { get; set; }
        public bool Selected { get; set; }
    }
}
