/*
 * Switches a floor input on or off for lift and input device types. The command byte, driver
 * address and input number go into one of two packet layouts, picked by panel model. NAC models
 * get an $A1 frame with the driver ahead of the command byte and three zero bytes before the input
 * number. Other models get a $05 input-control message with the command byte first.
 */
namespace quadavan.Services.Controls;

using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

[CommandAttribute(DeviceType.LiftInterface, ControlCommand.InputFloorOff)]
[CommandAttribute(DeviceType.LiftInterface, ControlCommand.InputFloorOn)]
[CommandAttribute(DeviceType.Lift, ControlCommand.InputFloorOff)]
[CommandAttribute(DeviceType.Lift, ControlCommand.InputFloorOn)]
[CommandAttribute(DeviceType.Sec200Inputs, ControlCommand.InputFloorOff)]
[CommandAttribute(DeviceType.Sec200Inputs, ControlCommand.InputFloorOn)]
[CommandAttribute(DeviceType.NacInput, ControlCommand.InputFloorOff)]
[CommandAttribute(DeviceType.NacInput, ControlCommand.InputFloorOn)]
internal class FloorControl : BaseControl
{
    /// <summary>
    /// General floor class
    /// </summary>
    /// <param name="controlCommand"></param>
    public FloorControl(ControlCommand controlCommand)
    {
        this._command = controlCommand;
        this._commandProtocolMap = new Dictionary<ControlCommand, byte> ();
        // On maps to 1 and off to 2; this is the IsOn byte placed in either layout.
        this._commandProtocolMap.Add(ControlCommand.InputFloorOn, 1);
        this._commandProtocolMap.Add(ControlCommand.InputFloorOff, 2);
    }

    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        // Delegates to SendFloorControl and awaits the task it returns.
        return await this.SendFloorControl(commsConnection, deviceUid);
    }

    private Task<ErrorCode> SendFloorControl(ICommsConnection commsConnection, string deviceUid)
    {
        List<byte> data = new List<byte>();
        int driverAddress = UidHelper.GetParentNumber(deviceUid);
        int deviceAddress = UidHelper.GetDeviceNumber(deviceUid);
        if (TcUtility.IsNACModel(commsConnection.GetConnectionInfo().Model))
        {
            data.Add((byte)DataMessageIds.EdkDgpSystem);        // $A1
            // Seven bytes follow: command, driver, IsOn, three zeros and the input number.
            data.Add((byte)7);                                  // length
            data.Add((byte)DataCommand.TCPInputControl);        // $02
            data.Add((byte)driverAddress);                      //driver number DgpNum
            data.Add(this.GetCommandHeader());            //IsOn
            data.Add((byte)0);
            data.Add((byte)0);
            data.Add((byte)0);
            // The byte cast keeps only the low 8 bits, so input 260 would be sent as 4.
            data.Add((byte)deviceAddress);                      //InputNumber
        }
        else
        {
            data.Add((byte)DataMessageIds.InputControl);        // $05
            // Three bytes follow: IsOn, driver and input number.
            data.Add((byte)3);
            data.Add(this.GetCommandHeader());            // IsOn
            data.Add((byte)driverAddress);                      // driver number DgpNum
            data.Add((byte)deviceAddress);                      // InputNumber
        }

        return this.SendProtocolCommandAsync(commsConnection, data);
    }
}
