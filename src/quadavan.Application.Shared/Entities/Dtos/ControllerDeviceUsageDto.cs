/*
 * Holds two list rows. DeviceAssignedDto is a device at a controller address with its record
 * number. ControllerDeviceUsageDto is a controller with its device count.
 */
namespace quadavan.Entities.Dtos
{
    public class DeviceAssignedDto
    {
        public int Id { get; set; }
        public int Address { get; set; }

        public int DeviceId { get; set; }
        public string Name { get; set; }
        public int RecordNo { get; set; }
    }

    public partial class ControllerDeviceUsageDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int DeviceCount { get; set; }

        public bool Selected { get; set; }

        /// <summary>
        /// RecordNo is nullable here but a plain int in DeviceAssignedDto.
        /// </summary>
        public int? RecordNo { get; set; }
    }
}
