/*
 * Builds and sends a floor lock or unlock packet, choosing between two packet layouts based on the
 * connection's model. The constructor stores the command and sets up a command map with one byte
 * each for LOCK and UNLOCK. ExecuteCommandAsync only forwards to SendFloorControl.
 * SendFloorControl reads a parent number and a device number from the device UID, assembles the
 * bytes, and passes the list to SendProtocolCommandAsync.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// Floor Control
    /// DeviceType: LIFT_FLOOR, LIFT, NAC_LIFT, HANDICAP_FLOOR
    /// Command(s): UNLOCK, LOCK 
    /// </summary>
    [Command(DeviceType.LIFT_FLOOR, ControlCommand.LOCK)]
    [Command(DeviceType.LIFT_FLOOR, ControlCommand.UNLOCK)]
    [Command(DeviceType.LIFT, ControlCommand.LOCK)]
    [Command(DeviceType.LIFT, ControlCommand.UNLOCK)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.LOCK)]
    [Command(DeviceType.NAC_LIFT, ControlCommand.UNLOCK)]
    [Command(DeviceType.HANDICAP_FLOOR, ControlCommand.LOCK)]
    [Command(DeviceType.HANDICAP_FLOOR, ControlCommand.UNLOCK)]
    
    internal class FloorControl : BaseControl
    {
        public FloorControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>
            {
                { ControlCommand.LOCK, 0x01 },
                { ControlCommand.UNLOCK, 0x02 },
            };
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            return await SendFloorControl(commsConnection, deviceUid);
        }

        private Task<ErrorCode> SendFloorControl(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> buf = new List<byte>();
            // Both numbers are later cast to a single byte, so a value above 255 keeps only its
            // low 8 bits; for example, 300 is sent as 44.
            int parentNumber = UidHelper.GetParentNumber(deviceUid);
            int deviceNumber = UidHelper.GetDeviceNumber(deviceUid);
            // NAC models get the longer frame, where the device number fills the last of four mask
            // bytes. Other models get a short frame with an explicit length byte.
            if (TcUtility.IsNACModel(commsConnection.GetConnectionInfo().Model))
            {
                buf.Add((byte)0xA1);
                buf.Add((byte)0x07); //remote access controller id = 0x07 constant
                
                //Payload Sub-header where P1 Deriver type, P2,3,4 = 0
                buf.Add((byte)0x02); //Driver type = 0x02 constant
                
                //Payload 
                buf.Add((byte)parentNumber);
                buf.Add(GetCommandHeader());
                buf.Add((byte)0x00); //floor mask number 0= 1,64 = 65, and 1 = 1
                buf.Add((byte)0x00); //floor mask number 0= 1,64 = 65, and 1 = 1
                buf.Add((byte)0x00); //floor mask number 0= 1,64 = 65, and 1 = 1
                buf.Add((byte)deviceNumber); //floor mask number 0= 1,64 = 65, and 1 = 1
            }
            else
            {
                buf.Add((byte)0x05);
                // The length counts the three bytes after it: the command header, the parent
                // number and the device number.
                buf.Add((byte)3); // length
                buf.Add(GetCommandHeader());
                buf.Add((byte)parentNumber);
                buf.Add((byte)deviceNumber);
            }
            
            return SendProtocolCommandAsync(commsConnection, buf);
        }
    }
}
