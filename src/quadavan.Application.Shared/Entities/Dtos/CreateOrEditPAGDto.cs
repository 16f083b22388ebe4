/*
 * Carries a PAG's name, panel and three optional group numbers; PAGForViewDto shares IPAGDto with
 * it and adds a name for each group.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditPAGDto : EntityDto<Nullable<int>>, IPAGDto
    {

        /// <summary>
        /// Name must be non-null and 1 to 100 characters long.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public int PanelId { get; set; }

        public int? DoorGroupNo { get; set; }

        public int? AlarmGroupNo { get; set; }

        public int? FloorGroupNo { get; set; }


    }
}
