/*
 * Describes the link between controllers and devices from either side: one device with its
 * controller ids, or one controller with its devices as ids or as id and address pairs, plus a
 * per-controller device count for selection lists.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class AssignedControllersDto
    {
        public int DeviceId { get; set; }
        public IList<int> Controllers { get; set; }
    }

    public class DeviceAssignedDto
    {
        public int Id { get; set; }
        public int Address { get; set; }
    }

    public class ControllerDeviceUsageDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int DeviceCount { get; set; }
        public bool Selected { get; set; }
        public int? RecordNo { get; set; }
    }

    public class ControllerDevicesDto
    {
        public int ControllerId { get; set; }
        public IList<DeviceAssignedDto> Devices { get; set; }
    }

    public class ControllerDevicesForEditDto
    {
        public int ControllerId { get; set; }
        public IList<int> Devices { get; set; }
        /// <summary>
        /// Nullable, so an edit request may leave it out; it sits beside the device id list rather
        /// than inside it.
        /// </summary>
        public int? RegionIdInAuditLog { get; set; }
    }
}
