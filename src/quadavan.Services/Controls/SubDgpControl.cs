/*
 * Sends the same output on/off packet as SubRasControl, but with the action device type byte set
 * to 1 instead of 0.
 */
namespace quadavan.Services.Controls;

using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;

[CommandAttribute(DeviceType.SubDgp, ControlCommand.OutputOff)]
[CommandAttribute(DeviceType.SubDgp, ControlCommand.OutputOn)]
internal class SubDgpControl : SubRasControl
{
    public SubDgpControl(ControlCommand controlCommand) : base(controlCommand)
    {
    }

    protected override byte GetActionDeviceType()
    {
        return 1; // dgp
    }
}
