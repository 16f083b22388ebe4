/*
 * Sends a door-reader output command, and picks the packet shape from the door or lift type cached
 * for the driver. Door and lift-interface drivers get an $A1 input-control frame naming the door
 * index and aux input. On non-NAC panels that frame is wrapped in a unit shell header. Any other
 * driver gets a short control message holding the command byte, driver address and device address.
 */
namespace quadavan.Services.Controls;

using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

[CommandAttribute(DeviceType.DoorReader, ControlCommand.WriteDoorReaderOutput)]
[CommandAttribute(DeviceType.DoorReader, ControlCommand.ReadDoorReaderOutput)]
internal class DoorReaderControl : DoorControl
{
    public DoorReaderControl(ControlCommand controlCommand) : base(controlCommand)
    {
        // Replaces the map, so only the two reader commands resolve to a protocol byte: read to 7,
        // write to 8.
        _commandProtocolMap = new ();
        _commandProtocolMap.Add(ControlCommand.ReadDoorReaderOutput, 7);
        _commandProtocolMap.Add(ControlCommand.WriteDoorReaderOutput, 8);
    }

    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        int driverAddress = UidHelper.GetParentNumber(deviceUid);
        int deviceAddress = UidHelper.GetDeviceNumber(deviceUid);
        var connInfo = commsConnection.GetConnectionInfo();
        var panelId = commsConnection.ControllerId;

        var deviceType = CachedManager.Instance.GetDoorLiftType(panelId, driverAddress);

        if (deviceType == DeviceType.Door || deviceType == DeviceType.LiftInterface)
        {
            int driverNumber = NacHelper.GetDgpNumberForNac(driverAddress, panelId);
            int doorIndex = TcUtility.GetDoorIndexForNac(driverAddress, driverNumber);
            List<byte> data = new List<byte>();
            data.Add((byte)DataMessageIds.EdkDgpSystem);        // $A1
            // Counts the four bytes that follow: command, door index, aux input and IsSet.
            data.Add((byte)4);                                  // length
            data.Add((byte)DataCommand.InputControl);           // $07
            data.Add((byte)(doorIndex));                        // DriverInputNumber
            data.Add((byte)deviceAddress);                      // AuxInputNumber

            // Read sends 1 and write sends 0.
            int isSet = (this._command == ControlCommand.ReadDoorReaderOutput) ? 1 : 0;
            data.Add((byte)isSet);                              // IsSet

            // NAC models take the frame bare; other models need the shell header addressed to the
            // driver number.
            if (!TcUtility.IsNACModel(connInfo.Model))
            {
                GalbevexProtocol.AddUnitShellHeader(data, driverNumber);
            }

            return await this.SendProtocolCommandAsync(commsConnection, data);
        }

        List<byte> msgData = new List<byte>();
        msgData.Add(this.GetCommandHeader());
        msgData.Add((byte)driverAddress);
        msgData.Add((byte)deviceAddress);
        return await this.SendControlCommandAsync(commsConnection, msgData);
    }
}
