/*
 * Sends a reset for a communication path as a pass-through packet carrying the mapped command byte
 * and the path's device number, then converts the reply with ParseResponseResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Commands;


namespace quadavan.Services.Controls
{
    [Command(DeviceType.CommunicationPath, ControlCommand.Reset)]    
    class CommsPathControl:BaseControl
    {
        public CommsPathControl(ControlCommand controlCommand, string deviceUid)
        {
            _command = controlCommand;
            _uid = deviceUid;
        }
        
        /// <summary>
        /// Reset is the only command mapped, so any other command makes GetCommandHeader throw
        /// ArgumentException.
        /// </summary>
        public CommsPathControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.Reset, 14);
        }
        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {          
            List<byte> protocol = new List<byte>();
            protocol.Add(7);// passthru
            // This count matches the three bytes that follow: the command byte, the device number
            // and the trailing 3.
            protocol.Add(3);
            protocol.Add(GetCommandHeader());

            var fn = UidHelper.GetDeviceNumber(deviceUid);
            protocol.Add((byte)fn);
            protocol.Add(3);
            
            var result = await commsConnection.SendPacketAsync(protocol.ToArray());
            return ParseResponseResult(result);
        }
      

    }
}
