/*
 * Lists one controller's assigned devices with their addresses and record numbers.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ControllerDevicesDto
    {
        public int ControllerId { get; set; }

        public IList<DeviceAssignedDto> Devices { get; set; }
    }
}
