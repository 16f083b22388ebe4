/*
 * Wraps a single DeviceDto as the result of viewing one device.
 */
namespace quadavan.Entities.Dtos
{
    public class GetDeviceForViewDto
    {
		public DeviceDto Device { get; set; }

    }
}
