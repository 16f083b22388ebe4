/*
 * Data shapes for floor groups. A create-or-edit request carries the controller, an optional
 * address, a name and the floors with their time zones. The view shape adds floor and time-zone
 * names to each assigned floor. Two query inputs look a group up by number, or match a floor list
 * with a minute delta.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditFloorGroupDto : EntityDto<int?>
    {
        public int ControllerId { get; set; }
        public int? Address { get; set; }

        /// <summary>
        /// Empty names and names over 100 characters fail validation, but null passes because no
        /// Required attribute is set.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public IList<AssignedItemTimzone> AssignedFloors { get; set; }
    }

    public class AssignedFloorForViewDto : AssignedItemTimzone
    {
        public string FloorName { get; set; }

        public string TzName { get; set; }
    }

    public class FloorGroupForViewDto : UmsDeviceCommonDto
    {
        public IList<AssignedFloorForViewDto> AssignedFloors { get; set; }
    }

    public class GetFloorGroupInput
    {
        public int ControllerId { get; set; }

        public int FloorGroupNo { get; set; }
    }


    public class GetMatchedFloorGroupInput
    {
        public int ControllerId { get; set; }

        public int DeltaTimeMinute { get; set; }

        public IList<AssignedItemTimzone> AssignedFloors { get; set; }
    }
}
