/*
 * Switches an output on a sub-device. It builds a four-byte $06 relay-output body (output number,
 * action device type, command byte) and wraps it in an $A1 frame. Subclasses change only the
 * device type byte, through GetActionDeviceType.
 */
namespace quadavan.Services.Controls;

using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;
using System.Collections.Generic;
using System.Threading.Tasks;

[CommandAttribute(DeviceType.SubRas, ControlCommand.OutputOff)]
[CommandAttribute(DeviceType.SubRas, ControlCommand.OutputOn)]
internal class SubRasControl : BaseControl
{
    public SubRasControl(ControlCommand controlCommand)
    {
        this._command = controlCommand;
        this._commandProtocolMap = new Dictionary<ControlCommand, byte> ();
        this._commandProtocolMap.Add(ControlCommand.OutputOn, 1);
        // On is 1 and off is 0, the final byte of the body.
        this._commandProtocolMap.Add(ControlCommand.OutputOff, 0);
    }

    /// <summary>
    /// default action  device type is ras(0)
    /// </summary>
    protected virtual byte GetActionDeviceType()
    {
        return 0;
    }

    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        // 2 output : on, off
        List<byte> data = new List<byte>();
        data.Add((byte)DataMessageIds.ControlRelayOutput); // $06
        data.Add((byte)UidHelper.GetDeviceNumber(deviceUid));   // output number
        data.Add(GetActionDeviceType()); // ras(0),dgp(1)
        data.Add(GetCommandHeader());

        var packet = new List<byte>();
        packet.Add((byte)DataMessageIds.EdkDgpSystem);
        // Length is the body's byte count, which is 4 here.
        packet.Add((byte)data.Count);
        packet.AddRange(data);

        int driverNumber = UidHelper.GetParentNumber(deviceUid);
        // Parent number 16 is sent without the unit shell header; any other parent gets one
        // addressed to that number.
        if (driverNumber != 16)
        {
            GalbevexProtocol.AddUnitShellHeader(packet, driverNumber);
        }

        return BaseControl.ParseResponseResult(await commsConnection.SendPacketAsync(packet.ToArray()));
    }
}
