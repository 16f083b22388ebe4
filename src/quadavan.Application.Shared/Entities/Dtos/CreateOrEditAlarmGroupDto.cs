using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Bit 7 of AssignedAreaNo is 128, so 131 means area group 3, 3 means area 3, and 0 means all
    /// areas.
    /// </summary>
    public class CreateOrEditAlarmGroupDto : EntityDto<int?>, IAlarmGroupDto
    {
        public int ControllerId { get; set; }
        public int? Address { get; set; }

        /// <summary>
        /// Name is not Required: null passes, but an empty string fails MinimumLength 1.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        /// <summary>
        /// The Area ID or Area Group for the system/device to respond to (0 for all, Bit #7 = Area Group)
        /// </summary>
        public int? AssignedAreaNo { get; set; }

        /// <summary>
        /// The Alarm Response Timezone for allowed operation perion
        /// </summary>
        public int TimezoneNo { get; set; }

        /// <summary>
        /// The Alternate Alarm group, when the timezone setted to Inactive
        /// </summary>
        public int AlternateAlarmGroupNo { get; set; }

        public uint Options { get; set; }
        public uint Menus { get; set; }
        public bool AreaGroupUsed { get; set; }

        public bool Arm { get; set; }
        public bool Disarm { get; set; }
        public bool Reset { get; set; }
        public bool Timed { get; set; }

        /// <summary>
        /// The areas list, if user selected area group, then the areas/area should be used
        /// </summary>
        public IList<AssignedArea> AssignedAreas { get; set; }
    }
}
