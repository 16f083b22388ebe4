/*
 * Create-or-edit input for a PAG; only Name is validated, as required text of 1 to 100 characters.
 */
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;
using quadavan.Entities;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditPAGDto : EntityDto<int?>, IPAGDto
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        /// <summary>
        /// Non-nullable, so an omitted value arrives as 0.
        /// </summary>
        public int PanelId { get; set; }

        public int? DoorGroupNo { get; set; }

        public int? AlarmGroupNo { get; set; }

        public int? FloorGroupNo { get; set; }
    }
}
