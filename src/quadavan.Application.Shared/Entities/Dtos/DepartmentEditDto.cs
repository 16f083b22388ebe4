/*
 * Two edit shapes for a department, both implementing IDepartmentDto. The full one adds a copy
 * source id and a cardholder UAG sync flag. The API one has only name, notes and UAG id.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class DepartmentEditDto : EntityDto<int?>, IDepartmentDto
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Only a maximum is set, so an empty or null note passes validation.
        /// </summary>
        [StringLength(255)]
        public string Notes { get; set; }

        /// <summary>
        /// This is a plain int, so it is 0 when not sent.
        /// </summary>
        public int CopyEntityId { get; set; }
        public int? UAGId { get; set; }
        public bool SyncCardholdersUAG { get; set; }
    }

    public class ApiDepartmentEditDto : EntityDto<int?>, IDepartmentDto
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        [StringLength(255)]
        public string Notes { get; set; }

        public int? UAGId { get; set; }
    }
}
