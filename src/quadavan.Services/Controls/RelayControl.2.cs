/*
 * Switches a relay on or off with a five-byte frame: a leading byte, a length of three, the
 * command header, and the device number as two bytes with the low byte first. The reply goes
 * straight to ParseResponseResult.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// DeviceType: RELAY
    /// Command(s): RELAY_ON, RELAY_OFF 
    /// </summary>
    [Command(DeviceType.RELAY, ControlCommand.RELAY_ON)]
    [Command(DeviceType.RELAY, ControlCommand.RELAY_OFF)]
    
    internal class RelayControl : BaseControl
    {
        /// <summary>
        /// This overload stores the UID but builds no command map, unlike the single-argument
        /// constructor.
        /// </summary>
        public RelayControl(ControlCommand controlCommand, string deviceUid)
        {
            _command = controlCommand;
            _uid = deviceUid;
        }

        public RelayControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>
            {
                { ControlCommand.RELAY_OFF, 0x01 },
                { ControlCommand.RELAY_ON, 0x02 },
            };
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> buf = new();
            
            buf.Add((byte)0x03);
            buf.Add(0x03); // length
            buf.Add(GetCommandHeader());
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
            // For example, device 300 (0x012C) is sent as 0x2C then 0x01. Numbers above 65535 lose
            // their higher bits.
            buf.Add((byte)(deviceNumber & 0xff));
            buf.Add((byte)((deviceNumber >> 8) & 0xff));

            return ParseResponseResult(await commsConnection.SendPacketAsync(buf.ToArray()));
        }
    }
}
