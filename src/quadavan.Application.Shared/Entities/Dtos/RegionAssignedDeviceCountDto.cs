/*
 * Holds per-controller assigned and total device counts, plus available and selected id lists, as
 * plain settable properties with no logic.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Two counts for one controller, for example Count 3 beside TotalDeviceCount 8.
    /// </summary>
    public partial class RegionControllerAssignedCount
    {
        public int ControllerId { get; set; }
        public int Count { get; set; }
        public int TotalDeviceCount { get; set; }
    }
    public class RegionAssignedDeviceCountDto
    {
        public IList<RegionControllerAssignedCount> RegionControllerAssigneds { get; set; }

        public int AllAvailbleDevicesCount { get; set; }
        /// <summary>
        /// A second list of the same element type as RegionControllerAssigneds; nothing here keeps
        /// the two in step.
        /// </summary>
        public List<RegionControllerAssignedCount> Result { get; set; }
        public int SitesCount { get; set; }
        /// <summary>
        /// A separate value; nothing ties it to the length of selectedIdList.
        /// </summary>
        public int TotalSelectedItems { get; set; }
        public List<int> availableIdList { get; set; }
        public List<int> selectedIdList { get; set; }
    }
}
