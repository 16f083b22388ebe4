/*
 * Sends reset, reset-acknowledge, isolate or deisolate commands to an input device and turns the
 * panel's reply into an error code. The CommandAttribute markers tie this class to those four
 * input commands. The constructor stores the chosen command and maps each of the four commands to
 * its own protocol byte. ExecuteCommandAsync builds one short packet, sends it over the given
 * connection and hands the reply bytes to BaseControl.ParseResponseResult.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Shared.Protocol;
using System.Collections.Generic;

namespace quadavan.Services.Controls
{
    [CommandAttribute(DeviceType.Input, ControlCommand.Reset)]
    [CommandAttribute(DeviceType.Input, ControlCommand.ResetAck)]
    [CommandAttribute(DeviceType.Input, ControlCommand.Isolate)]
    [CommandAttribute(DeviceType.Input, ControlCommand.Deisolate)]
    internal class InputControl : BaseControl
    {
        private const byte ResetInput = 0x01;
        private const byte ResetAckInput = 0x02;
        private const byte IsolateInput = 0x03;
        private const byte DeisolateInput = 0x04;

        public InputControl(ControlCommand controlCommand)
        {
            _command = controlCommand;

            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.Reset, ResetInput);
            _commandProtocolMap.Add(ControlCommand.ResetAck, ResetAckInput);
            _commandProtocolMap.Add(ControlCommand.Isolate, IsolateInput);
            _commandProtocolMap.Add(ControlCommand.Deisolate, DeisolateInput);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> responseBytes = new List<byte>();

            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);

            // The packet is the input control header and its length (3: the command byte and the
            // two device number bytes), then the command byte, then the device number.
            responseBytes.Add((byte)DataMessageIds.HeaderMessage);
            responseBytes.Add(3);

            responseBytes.Add(GetCommandHeader());
            responseBytes.Add((byte)deviceNumber);
            // The device number goes low byte first, so 258 (0x0102) is sent as 0x02 then 0x01,
            // and only its lower 16 bits are carried.
            responseBytes.Add((byte)(deviceNumber >> 8));

            var bytes = await commsConnection.SendPacketAsync(responseBytes.ToArray());

            return BaseControl.ParseResponseResult(bytes);
        }
    }
}
