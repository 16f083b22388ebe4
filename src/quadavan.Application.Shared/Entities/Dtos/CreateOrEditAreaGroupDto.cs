using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditAreaGroupDto : EntityDto<int?>
    {
        public int ControllerId { get; set; }
        public int? Address { get; set; }

        /// <summary>
        /// Name is not Required: null passes, but an empty string fails MinimumLength 1.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        /// <summary>
        /// The areas list, if user selected area group, then the areas/area should be used
        /// </summary>
        public IList<AssignedArea> AssignedAreas { get; set; }
    }
}
