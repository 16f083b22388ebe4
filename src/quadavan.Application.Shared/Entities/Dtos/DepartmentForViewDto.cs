/*
 * Three read shapes of a department, all implementing IDepartmentDto. The view shape adds the UAG
 * name, custom field DTOs, a selection flag and a nested DepartmentDto. The API shape drops the
 * UAG data. The V3 shape lists custom fields by id only.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// EntityDto with no type argument gives an int Id.
    /// </summary>
    public class DepartmentForViewDto : EntityDto, IDepartmentDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public int? UAGId { get; set; }
        public string UagName { get; set; }
        public IList<CustomFieldDto> CustomFieldDtos { get; set; }
        public bool Selected { get; set; }

        public DepartmentDto Department { get; set; }
    }

    public class ApiDepartmentForViewDto : EntityDto, IDepartmentDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public IList<CustomFieldDto> CustomFieldDtos { get; set; }
        public bool Selected { get; set; }
    }

    public class ApiDepartmentForViewDtoV3 : EntityDto, IDepartmentDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public int? UAGId { get; set; }
        /// <summary>
        /// This holds the ids of the custom fields, not the full CustomFieldDto records the other
        /// two shapes carry.
        /// </summary>
        public IList<int> CustomFields { get; set; }
    }
}
