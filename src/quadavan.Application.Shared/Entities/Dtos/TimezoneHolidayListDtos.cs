using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public partial class InitListDto
    {
        /// <summary>
        /// The controller whose holidays the time zone's holiday list (C_Timezones_GetAvailableHolidayList) shows.
        /// </summary>
        public int TimezoneControllerId { get; set; }
    }

    /// <summary>
    /// A parent item (MasterId) with the children to link to it and the children to unlink from it.
    /// </summary>
    public class SingleItemWithChildrenListDTO
    {
        public int MasterId { get; set; }
        public List<int> RetainedChildrenIdList { get; set; }
        public List<int> UnlinkedChildrenIdList { get; set; }
    }
}

namespace quadavan.Entities.Dtos
{
    public partial class TimezoneForViewDto
    {
        public int AlwaysTimezone { get; set; }
        public string ControllerName { get; set; }
        public int? ModelTypeId { get; set; }
        public string SerialNumber { get; set; }
    }

    public partial class RegionControllerAssignedCount
    {
        public int AssignedRegionId { get; set; }
        public string VendorDesc { get; set; }
    }
}
