/*
 * Builds a fixed-length output control packet for an automation device, with the mapped command
 * byte after the device number. Four trailing bytes carry the level and time only for the
 * on-for-duration command. Every other command pads them with zeros, so the packet always matches
 * its declared length of 6, and the reply is converted by ParseResponseResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.Controls
{
    [Command(ServiceCommon.DeviceType.Automation, ControlCommand.AutomationOn)]
    [Command(ServiceCommon.DeviceType.Automation, ControlCommand.AutomationOnForDuration)]
    [Command(ServiceCommon.DeviceType.Automation, ControlCommand.AutomationOnUntil)]
    [Command(ServiceCommon.DeviceType.Automation, ControlCommand.AutomationOff)]
    class AutomationControl:BaseControl
    {
        public AutomationControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.AutomationOn, 0);
            _commandProtocolMap.Add(ControlCommand.AutomationOnUntil, 1);
            _commandProtocolMap.Add(ControlCommand.AutomationOff, 2);
            _commandProtocolMap.Add(ControlCommand.AutomationOnForDuration, 3);
        }

        /// <summary>
        /// _parameters is filled by SetParameterAsync and is read only for AutomationOnForDuration.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> protocol = new List<byte>();
            protocol.Add(13);// outcontrol
            protocol.Add(6); //length of outcontrol

            var fn = UidHelper.GetDeviceNumber(deviceUid);
            protocol.Add((byte)fn);
            protocol.Add(GetCommandHeader());//command id

            if (_command == ControlCommand.AutomationOnForDuration)
            {
                int? dimVal = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.DimValue);
                // DimValue is a percentage scaled to 0-255 with integer division, so 50 gives
                // 50*255/100 = 127. A missing or non-positive value compares false and sends 128.
                if (dimVal > 0)
                {
                    protocol.Add((byte)(dimVal * 255 / 100));
                }
                else
                {
                    protocol.Add(128);
                }
                protocol.Add(0);
                int? time = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.Timeout);
                // Timeout is sent low byte first, so 300 gives 44 then 1. Without a Timeout
                // parameter, the two slots hold 0 then 5.
                if (time.HasValue)
                {
                    protocol.Add((byte)time.Value);
                    protocol.Add((byte)(time.Value >> 8));
                }
                else
                {
                    protocol.Add(0);
                    protocol.Add(5);
                }
            }
            else
            {
                protocol.Add(0);
                protocol.Add(0);
                protocol.Add(0);
                protocol.Add(0);
            }

            var result = await commsConnection.SendPacketAsync(protocol.ToArray());
            return ParseResponseResult(result);
        }       
    }
}
