/*
 * Switches a TS/MR relay output by sending a $03 message that holds the command byte and a 16-bit
 * output number.
 */
namespace quadavan.Services.Controls;

using System.Collections.Generic;
using System.Threading.Tasks;
using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;

/// <summary>
/// For only TS/MR panel relay change
/// </summary>
[CommandAttribute(DeviceType.TsMrRelay, ControlCommand.TsMrRelayOn)]
[CommandAttribute(DeviceType.TsMrRelay, ControlCommand.TsMrRelayOff)]
internal class RelayControl : BaseControl
{
    public RelayControl(ControlCommand controlCommand)
    {
        _command = controlCommand;
        _commandProtocolMap = new Dictionary<ControlCommand, byte> ();
        // Off maps to 1, on to 2.
        _commandProtocolMap.Add(ControlCommand.TsMrRelayOff, 1);
        _commandProtocolMap.Add(ControlCommand.TsMrRelayOn, 2);
    }

    /// <summary>
    /// Stores the device UID and sets no command map.
    /// </summary>
    public RelayControl(ControlCommand controlCommand, string deviceUid)
    {
        _command = controlCommand;
        _uid = deviceUid;
    }

    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        List<byte> data = new List<byte>();
        data.Add((byte)3);                                  // $03
        // Length 3 covers the command byte and the two output-number bytes.
        data.Add((byte)3);
        data.Add(GetCommandHeader());

        // output number
        int numberO = UidHelper.GetDeviceNumber(deviceUid);
        // Low byte goes first, so output 300 is sent as 0x2C then 0x01; numbers above 65535 lose
        // their upper bits.
        data.Add((byte)numberO);                              // output number Lo
        data.Add((byte)(numberO >> 8));                       // output number Hi

        return BaseControl.ParseResponseResult(await commsConnection.SendPacketAsync(data.ToArray()));
    }
}
