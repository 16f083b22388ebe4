/*
 * Holds a used count and a total count for devices.
 */
namespace quadavan.Entities.Dtos
{
    public class UmsDeviceCountDto
    {
        public int Used { get; set; }
        public int Total { get; set; }
    }
}
