using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Bit 7 of AssignedAreaNo is 128, so 131 names area group 3 and 3 names area 3; null means no
    /// area was given.
    /// </summary>
    public class AlarmGroupForViewDto : UmsDeviceCommonDto, IAlarmGroupDto
    {
        /// <summary>
        /// The Area ID or Area Group for the system/device to respond to (0 for all, Bit #7 = Area Group)
        /// </summary>
        public int? AssignedAreaNo { get; set; }
        public string AssignedAreaName { get; set; }

        /// <summary>
        /// The Alarm Response Timezone for allowed operation perion
        /// </summary>
        public int TimezoneNo { get; set; }
        public string TimezoneName { get; set; }

        /// <summary>
        /// The Alternate Alarm group, when the timezone setted to Inactive
        /// </summary>
        public int AlternateAlarmGroupNo { get; set; }
        public string AlternateAlarmGroupName { get; set; }

        /// <summary>
        /// The areas list, if user selected area group, then the areas/area should be used
        /// </summary>
        public IList<AssignedAreaForViewDto> AssignedAreas { get; set; }

        public uint Options { get; set; }
        public uint Menus { get; set; }
        public bool AreaGroupUsed { get; set; }
    }
}
