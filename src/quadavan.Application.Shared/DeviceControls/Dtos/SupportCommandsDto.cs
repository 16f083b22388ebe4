/*
 * Response wrapping a list of SupportCommandInfo entries.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls.Dtos
{
    public class SupportCommandsDto
    {
        public IList<SupportCommandInfo> SupportCommands { get; set; }
    }
}
