using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class UAGEditDto : EntityDto<Nullable<int>>, IUAGDto
    {
        /// <summary>
        /// Name must be present, not blank, and at most 100 characters.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public string Description { get; set; }

        public Nullable<int> RegionId { get; set; }


    }
    public class CreateOrEditUAGDto : UAGEditDto
    {
        /// <summary>
        /// Ids only; the edit view carries MELLALIOForViewDto items under the same name.
        /// </summary>
        public IList<EntityDto> AssignedCAGs { get; set; }
        public int CopyEntityId { get; set; }

    }
}
