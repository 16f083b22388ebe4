/*
 * Department create-or-edit input: a name of 1 to 100 characters, notes up to 255 (null allowed)
 * and a plain-int CopyEntityId.
 */
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class DepartmentEditDto : EntityDto<int?>, IDepartmentDto
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        [StringLength(255)] public string Notes { get; set; }
        public int CopyEntityId { get; set; }
    }
}
