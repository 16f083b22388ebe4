namespace quadavan.Services.Controls;

using ServiceCore.Shared;
using ServiceCore.Shared.Protocol;
using Services;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// For only TS/MR panel input change
/// </summary>
[Command(DeviceType.Dgp, ControlCommand.InputIsolate)]
[Command(DeviceType.Dgp, ControlCommand.InputDeisolate)]
[Command(DeviceType.Dgp, ControlCommand.InputResetAck)]
[Command(DeviceType.Dgp, ControlCommand.InputReset)]
internal class InputControl : BaseControl
{
    private const byte ResetInput = 0x01;      // only work in TS/MR panel
    private const byte ResetAckInput = 0x02;   // only work in TS/MR panel
    private const byte IsolateInput = 0x03;    // only work in TS/MR panel
    private const byte DeisolateInput = 0x04;  // only work in TS/MR panel

    /// <summary>   
    /// contructor called to setup command mapping
    /// </summary>
    /// <param name="controlCommand">
    /// the input command code (eg InputReset )
    /// </param>
    public InputControl(ControlCommand controlCommand)
    {
        _command = controlCommand;
        _commandProtocolMap = new Dictionary<ControlCommand, byte> ();
        _commandProtocolMap.Add(ControlCommand.InputReset, ResetInput);
        _commandProtocolMap.Add(ControlCommand.InputResetAck, ResetAckInput);
        _commandProtocolMap.Add(ControlCommand.InputIsolate, IsolateInput);
        _commandProtocolMap.Add(ControlCommand.InputDeisolate, DeisolateInput);
    }

    /// <summary>
    /// Handles sending an input command to a panel.
    /// </summary>
    /// <param name="commsConnection">
    /// only used to send the packet to
    /// </param>
    /// <param name="deviceUid">
    /// The UID basically it tells what device to modify
    /// </param>
    public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
    {
        List<byte> data = new List<byte>();
        // The number is sent as two bytes, low first. For example, 300 becomes 0x2C, 0x01, and
        // values above 65535 lose their high bits.
        var uidNumber = UidHelper.GetDeviceNumber(deviceUid);

        data.Add((byte)DataMessageIds.HeaderMessage);        // $02
        // 3 counts the command byte plus the two input-number bytes.
        data.Add((byte)3);
        data.Add(GetCommandHeader());
        data.Add((byte)uidNumber);                              // Input number Lo
        data.Add((byte)(uidNumber >> 8));                       // Input number Hi

        // Sends the raw packet straight through the connection and only maps the reply to an
        // ErrorCode.
        return BaseControl.ParseResponseResult(await commsConnection.SendPacketAsync(data.ToArray()));

    }
}
