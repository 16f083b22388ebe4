using System;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// A status row that stands for an open alarm of the device (DeviceStatusesAppService.GetDeviceStatus).
    /// </summary>
    public partial class StatusDto
    {
        public int? AttributeId { get; set; }

        public int? DoorId { get; set; }

        public DateTime? TimeStamp { get; set; }

        public string DoorNo { get; set; }

        public string Comment { get; set; }

        public int EventCategoryId { get; set; }
    }
}
