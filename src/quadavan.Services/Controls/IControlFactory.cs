/*
 * Returns the handler that runs a given command for a device type.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    public interface IControlFactory
    {
        IExecuteCommand GetControlHandler(DeviceType deviceType, ControlCommand controlCommand);
    }
}
