/*
 * Sends an area command (arm, disarm, isolate or sound) as a short packet made of the mapped
 * command byte and the area's device number. It then checks the reply for the echoed action byte
 * and a status bitmask. Any failure bits become a semicolon-separated reason, which is raised as a
 * ControlCommandFail event through the base class, and Error is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    [Command(DeviceType.Area, ControlCommand.Arm)]
    [Command(DeviceType.Area, ControlCommand.Disarm)]
    [Command(DeviceType.Area, ControlCommand.Isolate)]
    [Command(DeviceType.Area, ControlCommand.Sound)]
    class AreaControl:BaseControl
    {
        /// <summary>
        /// These four entries are the only commands GetCommandHeader accepts here; any other
        /// command makes it throw ArgumentException.
        /// </summary>
        public AreaControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.Arm, 9);
            _commandProtocolMap.Add(ControlCommand.Disarm, 6);
            _commandProtocolMap.Add(ControlCommand.Sound, 5);
            _commandProtocolMap.Add(ControlCommand.Isolate, 10);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection,string deviceUid)
        {
            ErrorCode erc = ErrorCode.Success;
            var protocol = new List<byte>();
            protocol.Add(2);// action
            protocol.Add(2); //length 
            
            protocol.Add(GetCommandHeader());//command id
            protocol.Add((byte)UidHelper.GetDeviceNumber(deviceUid));
            var result = await commsConnection.SendPacketAsync(protocol.ToArray());
            // A null reply, or one of ten bytes or fewer, skips every check and leaves Success.
            if (result != null && result.Length > 10 )
            {
                // Byte 5 of the reply must echo the first byte sent (2). A mismatch returns
                // ParityError before any status decoding.
                if (protocol[0] != result[5])
                {
                    return ErrorCode.ParityError;
                }
                string sr = DecodeStatusReason(result);
                if (!string.IsNullOrEmpty(sr))
                {
                    erc = ErrorCode.Error;
                    await RaiseCommandFailedEvent(deviceUid, sr);
                }
            }
            return erc;
        }

        private string DecodeStatusReason(byte[] response)
        {
            List<string> lstResponse = new List<string>();
            lstResponse.Add("TimezoneError");
            lstResponse.Add("NoAlarmControl");
            lstResponse.Add("ResetFailed");
            lstResponse.Add("UnsealedInputOnArm");
            lstResponse.Add("UnsealedInputOnDisarm");
            lstResponse.Add("InputReset");
            lstResponse.Add("FailedToArmOrDisarm");
            // The status byte is read at offset 8. Offset is passed by ref, so the input id and
            // name reads below continue from wherever this read leaves it.
            int offset = 8;            
            uint resp = TcUtility.GetByte(response, ref offset);
            string reason = string.Empty;
            // Bit i maps to lstResponse[i], and bit 5 (InputReset) is never reported. For example,
            // a status of 0x09 sets bits 0 and 3 and gives "TimezoneError;UnsealedInputOnArm".
            for (int i = 0; i < lstResponse.Count; i++)
            {
                if (BitUtils.TestBit(resp, i) && i != 5)
                {
                    if (reason == string.Empty)
                    {
                        reason = lstResponse[i];
                    }
                    else
                    {
                        reason += ";" + lstResponse[i];
                    }
                }
            }

            // The input id and name are appended only when a failure bit was found, so an
            // all-clear status returns an empty string and no event.
            if (!string.IsNullOrEmpty(reason))
            {
                int id = TcUtility.GetInt16(response, ref offset);
                string name = TcUtility.GetName(response, offset, 30);
                reason += $"; Input {id} - {name}";
            }

            return reason;
        }
    }
}
