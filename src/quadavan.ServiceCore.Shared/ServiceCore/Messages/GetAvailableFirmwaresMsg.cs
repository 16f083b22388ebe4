/*
 * Asks for the available firmware of one type, along with a beta password.
 */
using quadavan.DeviceControls;

namespace quadavan.ServiceCore.Messages;
public class GetAvailableFirmwaresMsg
{
    public FirmwareType FirmwareType { get; set; }
    public string BetaPassword { get; set; }
}
