/*
 * Sends an arm, disarm, part-arm or reset command to one area and turns the controller's reply
 * into an ErrorCode. The constructor stores the command and its protocol byte map.
 * ExecuteCommandAsync builds a four-byte packet from that byte and the device number taken from
 * the uid. GetCommandHeader throws ArgumentException if the command has no entry in the map. A
 * reply longer than 10 bytes is checked for a matching identifier, and any failure flags are
 * turned into a text reason, returned as Nak and raised as a command-failed event.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.Controls
{
    [Command(DeviceType.Area, ControlCommand.Arm)]
    [Command(DeviceType.Area, ControlCommand.Disarm)]
    [Command(DeviceType.Area, ControlCommand.Part)]
    [Command(DeviceType.Area, ControlCommand.Reset)]
    internal class AreaControl : BaseControl
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="controlCommand">The control command.</param>
        public AreaControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>()
            {
                { ControlCommand.Arm, 9 },
                { ControlCommand.Disarm, 6 },
                { ControlCommand.Reset, 5 },
                { ControlCommand.Part, 10 }
            };
        }

        /// <summary>
        /// Executes the device command asynchronous.
        /// </summary>
        /// <param name="commsConnection">The communications connection.</param>
        /// <param name="deviceUid">The device uid.</param>
        /// <returns></returns>
        public async override Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            ErrorCode erc = ErrorCode.Success;
            List<byte> protocol = new List<byte>();
            protocol.Add(2);
            protocol.Add(2);
            protocol.Add(GetCommandHeader());
            protocol.Add((byte)UidHelper.GetDeviceNumber(deviceUid));

            var response = await commsConnection.SendPacketAsync(protocol.ToArray());

            // A null reply or one of 10 bytes or fewer skips every check and returns Success.
            if (response != null && response.Length > 10)
            {
                // Reply byte 5 must echo the first packet byte; a mismatch returns at once, before
                // any reason is decoded.
                if (protocol[0] != response[5])
                {
                    return ErrorCode.MessageIdentifierNotMatch;
                }

                var reason = DecodeStatusReason(response);
                if (!string.IsNullOrEmpty(reason))
                {
                    erc = ErrorCode.Nak;
                    await RaiseCommandFailedEvent(deviceUid, reason);
                }
            }

            return erc;
        }

        /// <summary>
        /// Decodes the status reason.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        private string DecodeStatusReason(byte[] response)
        {
            List<string> status = new List<string>();
            status.Add("TimezoneError");
            status.Add("NoAlarmControl");
            status.Add("ResetFailed");
            status.Add("UnsealedInputOnArm");
            status.Add("UnsealedInputOnDisarm");
            status.Add("InputReset");
            status.Add("FailedToArmOrDisarm");

            // The flag byte sits at offset 8; index is passed by ref so the input number and name
            // below are read from wherever GetByte leaves it.
            int index = 8;
            var errorReason = TcUtility.GetByte(response, ref index);

            string reason = string.Empty;
            for (int i = 0; i < status.Count; i++)
            {
                // Bit i selects status[i], but bit 5 (InputReset) is never reported. For flags
                // 0x09, bits 0 and 3 give "TimezoneError;UnsealedInputOnArm".
                if (BitUtils.TestBit(errorReason, i) && i != 5)
                {
                    if (reason == string.Empty)
                    {
                        reason = status[i];
                    }
                    else
                    {
                        reason = $"{reason};{status[i]}";
                    }
                }
            }

            // The input number and its name are appended only when at least one reported flag was
            // set.
            if (!string.IsNullOrEmpty(reason))
            {
                int input = TcUtility.GetInt16(response, ref index);
                string inputDesc = TcUtility.GetName(response, index, 30);
                reason = $"{reason}; Input {input} - {inputDesc}";
            }

            return reason;
        }
    }
}
