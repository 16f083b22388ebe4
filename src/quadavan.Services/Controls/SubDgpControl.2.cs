/*
 * Reuses the SubRas isolate and deisolate packet for SubDgp devices, changing only the action
 * device type byte to AC in place of the base class's DC.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    [CommandAttribute(DeviceType.SubDgp, ControlCommand.Isolate)]
    [CommandAttribute(DeviceType.SubDgp, ControlCommand.Deisolate)]
    internal class SubDgpControl : SubRasControl
    {
        public SubDgpControl(ControlCommand controlCommand) : base(controlCommand)
        {
        }

        protected override byte GetActionDeviceType()
        {
            return (byte)DeviceActionType.AC;
        }
    }
}
