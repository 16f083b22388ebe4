/*
 * Sends lift access, secure, emergency, reset and fire-mode commands. It inherits from DoorControl
 * but replaces both its command map and its ExecuteCommandAsync. The frame is the command header,
 * then the device number from the UID, then, for four of the six commands, one trailing byte. The
 * frame goes out through SendControlCommandAsync.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// DeviceType: LIFT
    /// Command(s): ACCESS, SECURE, EMERGENCY, RESET, FIRE_ON, FIRE_OFF 
    /// </summary>
    [Command(DeviceType.LIFT_FLOOR, ControlCommand.ACCESS)]
    [Command(DeviceType.LIFT_FLOOR, ControlCommand.SECURE)]
    [Command(DeviceType.LIFT, ControlCommand.ACCESS)]
    [Command(DeviceType.LIFT, ControlCommand.SECURE)]
    [Command(DeviceType.LIFT, ControlCommand.EMERGENCY)]
    [Command(DeviceType.LIFT, ControlCommand.RESET)]
    [Command(DeviceType.LIFT, ControlCommand.FIRE_ON)]
    [Command(DeviceType.LIFT, ControlCommand.FIRE_OFF)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.ACCESS)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.SECURE)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.EMERGENCY)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.RESET)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.FIRE_ON)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.FIRE_OFF)]
    
    internal class LiftControl : DoorControl
    {
        /// <summary>
        /// The base constructor runs first, so the map assigned here replaces any map DoorControl
        /// set.
        /// </summary>
        public LiftControl(ControlCommand controlCommand) : base(controlCommand)
        {
            // RESET and FIRE_OFF share one byte, and so do EMERGENCY and FIRE_ON. Within each
            // pair, the commands differ only by the trailing byte that ExecuteCommandAsync
            // appends.
            _commandProtocolMap = new Dictionary<ControlCommand, byte>
            {
                { ControlCommand.SECURE, 0x05 },
                { ControlCommand.ACCESS, 0x06 },
                { ControlCommand.RESET, 0x07 },
                { ControlCommand.EMERGENCY, 0x08 },
                { ControlCommand.FIRE_OFF, 0x07 },
                { ControlCommand.FIRE_ON, 0x08 },
            };
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> buf = new();

            buf.Add(GetCommandHeader());
            // The byte cast truncates: device number 260 is sent as 4.
            buf.Add((byte)(UidHelper.GetDeviceNumber(deviceUid)));
            // EMERGENCY and RESET append 0x01, and the fire pair appends 0x02. ACCESS and SECURE
            // append nothing, so their frame is two bytes long.
            if (_command == ControlCommand.EMERGENCY || _command == ControlCommand.RESET)
            {
                buf.Add((byte)0x01);
            }
            else if (_command == ControlCommand.FIRE_ON || _command == ControlCommand.FIRE_OFF)
            {
                buf.Add((byte)0x02); //LIFT TYPE
            }
            
            return await SendControlCommandAsync(commsConnection, buf);
        }
    }
}
