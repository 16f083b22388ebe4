/*
 * Request carrying a single DeviceType value as its only filter.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls.Dtos
{
    public class StatusFiltersRequestDto
    {
        public DeviceType DeviceType { get; set; }
    }
}
