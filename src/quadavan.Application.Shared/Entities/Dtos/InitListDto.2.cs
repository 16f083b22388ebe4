/*
 * Pairs a record id with a device type.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class InitListDto
    {
        public int RecordId { get; set; }
        public DeviceType DeviceType { get; set; }
    }
}
