/*
 * Request holding a single DeviceType value for a supported-commands query.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls.Dtos
{
    public class SupportCommandsRequestDto
    {
        public DeviceType DeviceType { get; set; }
    }
}
