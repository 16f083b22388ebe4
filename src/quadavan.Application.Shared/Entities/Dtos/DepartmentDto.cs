using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    /// <summary>A department as the department list shows it (WmsDepartmentsAppService.GetAll).</summary>
    public class DepartmentDto : EntityDto
    {
        public string Name { get; set; }

        public string Notes { get; set; }

        public bool? ReadOnly { get; set; }
    }
}
