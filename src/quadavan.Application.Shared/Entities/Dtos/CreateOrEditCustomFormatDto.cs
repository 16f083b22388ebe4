/*
 * Input for creating or editing a named custom card format. Name must be present and 1 to 100
 * characters long.
 */
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditCustomFormatDto : EntityDto<int?>
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public CustomFormatDto CustomFormatDto { get; set; }
    }
}
