/*
 * Data shapes for door groups. A create-or-edit request carries the controller, an optional
 * address, a name and the doors with their time zones. The view shape adds door and time-zone
 * names to each assigned door. Two query inputs look a group up by number, or match a door list
 * with a minute delta.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditDoorGroupDto : EntityDto<int?>
    {
        public int ControllerId { get; set; }
        public int? Address { get; set; }

        /// <summary>
        /// Empty names and names over 100 characters fail validation, but null passes because no
        /// Required attribute is set.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public IList<AssignedItemTimzone> AssignedDoors { get; set; }
    }

    public class AssignedDoorForViewDto: AssignedItemTimzone
    {
        public string DoorName { get; set; }

        public string TzName { get; set; }
    }

    public class DoorGroupForViewDto : UmsDeviceCommonDto
    {
        public IList<AssignedDoorForViewDto> AssignedDoors { get; set; }
    }

    public class GetDoorGroupInput
    {
        public int ControllerId { get; set; }

        public int DoorGroupNo { get; set; }
    }

    public class GetMatchedDoorGroupInput
    {
        public int ControllerId { get; set; }

        public int DeltaTimeMinute { get; set; }

        public IList<AssignedItemTimzone> AssignedDoors { get; set; }
    }
}
