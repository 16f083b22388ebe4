/*
 * Declares how callers get the command handler for one device type and control command.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    public interface IControlFactory
    {
        IExecuteCommand GetControlHandler(DeviceType deviceType, ControlCommand controlCommand);
    }
}
