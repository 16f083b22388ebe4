/*
 * Create or edit payload for a MELLALIO entry: a required name of 1 to 100 characters, a
 * controller id, optional door, alarm and floor group numbers, and a region.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditMELLALIODto : EntityDto<int?>, ICAGDto
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public int ControllerId { get; set; }
        public int? DoorGroupNo { get; set; }
        public int? AlarmGroupNo { get; set; }
        public int? FloorGroupNo { get; set; }

        public int? RegionId { get; set; }
    }

    /// <summary>
    /// The wizard variant adds a timezone number and lists of area, door and floor numbers; these
    /// lists are null unless supplied.
    /// </summary>
    public class WizardCreateMELLALIODto : CreateOrEditMELLALIODto
    {
        public int TimezoneNo { get; set; }
        public IList<int> Areas { get; set; }
        public IList<int> Doors { get; set; }
        public IList<int> Floors { get; set; }
    }
}
