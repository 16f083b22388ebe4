/*
 * Sends lockdown, schedule and pulse commands to lift, lift interface and input devices as control
 * packets. The constructor replaces the door map that DoorControl builds with six entries.
 * ExecuteCommandAsync builds a body of command byte, device number and an optional trailing byte.
 * The inherited SendControlCommandAsync frames and sends that body.
 */
namespace quadavan.Services.Controls;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;

[CommandAttribute(DeviceType.Sec200Inputs, ControlCommand.InputLockdown)]
[CommandAttribute(DeviceType.Sec200Inputs, ControlCommand.OutputLockdown)]
[CommandAttribute(DeviceType.LiftInterface, ControlCommand.InputLockdown)]
[CommandAttribute(DeviceType.LiftInterface, ControlCommand.OutputLockdown)]
[CommandAttribute(DeviceType.LiftInterface, ControlCommand.DoorSchedule)]
[CommandAttribute(DeviceType.LiftInterface, ControlCommand.DoorMomentaryPulse)]
[CommandAttribute(DeviceType.LiftInterface, ControlCommand.DoorSchedule_Access)]
[CommandAttribute(DeviceType.LiftInterface, ControlCommand.DoorMomentaryPulse_Access)]
[CommandAttribute(DeviceType.Lift, ControlCommand.InputLockdown)]
[CommandAttribute(DeviceType.Lift, ControlCommand.OutputLockdown)]
[CommandAttribute(DeviceType.Lift, ControlCommand.DoorSchedule)]
[CommandAttribute(DeviceType.Lift, ControlCommand.DoorMomentaryPulse)]
[CommandAttribute(DeviceType.Lift, ControlCommand.DoorSchedule_Access)]
[CommandAttribute(DeviceType.Lift, ControlCommand.DoorMomentaryPulse_Access)]
internal class LiftControl : DoorControl
{
    /// <summary>
    /// The base constructor sets _command and fills a door map, which this one discards, so door
    /// commands have no byte here.
    /// </summary>
    public LiftControl(ControlCommand controlCommand) : base(controlCommand)
    {
        // The _Access variants reuse bytes 7 and 8 of their plain counterparts; only the trailing
        // byte tells them apart.
        _commandProtocolMap = new Dictionary<ControlCommand, byte> ();
        _commandProtocolMap.Add(ControlCommand.InputLockdown, 5);
        _commandProtocolMap.Add(ControlCommand.OutputLockdown, 6);
        _commandProtocolMap.Add(ControlCommand.DoorMomentaryPulse, 7);
        _commandProtocolMap.Add(ControlCommand.DoorSchedule, 8);
        _commandProtocolMap.Add(ControlCommand.DoorMomentaryPulse_Access, 7);
        _commandProtocolMap.Add(ControlCommand.DoorSchedule_Access, 8);
    }

    /// <summary>
    /// For example, DoorSchedule_Access on device 3 gives the body 8, 3, 2, sent as CommandTc, 3,
    /// 8, 3, 2. InputLockdown on device 3 gives 5, 3, sent as CommandTc, 2, 5, 3.
    /// </summary>
    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        List<byte> data = new List<byte>();
        data.Add(GetCommandHeader());
        // Only the device number is sent, truncated to its low byte; the parent number is not
        // included.
        data.Add((byte)UidHelper.GetDeviceNumber(deviceUid));

        // Plain schedule and pulse append 1, the _Access variants append 2, and lockdown commands
        // append nothing, leaving a two-byte body.
        if (_command == ControlCommand.DoorSchedule || _command == ControlCommand.DoorMomentaryPulse)
        {
            data.Add(0x01);
        }
        else if (_command == ControlCommand.DoorSchedule_Access || _command == ControlCommand.DoorMomentaryPulse_Access)
        {
            data.Add(0x02);
        }

        // DoorControl's sender adds CommandTc and the body length in front, so the body built here
        // holds only the payload.
        return await this.SendControlCommandAsync(commsConnection, data);
    }
}
