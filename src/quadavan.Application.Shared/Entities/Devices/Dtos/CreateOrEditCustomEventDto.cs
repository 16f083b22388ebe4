/*
 * Create or edit payload keyed by an int id that requires a list of event category entries.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Devices.Dtos
{
    public class CreateOrEditCustomEventDto : EntityDto<int>
    {
        [Required]
        public IList<CCatEventInfo> EventCategoryInfo { get; set; }
    }
}
