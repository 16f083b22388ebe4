/*
 * Builds door control packets for several door device types and sends them on the connection. The
 * constructor fixes the table from each supported command to its protocol byte.
 * ExecuteCommandAsync builds header, device number and an optional extra byte, and
 * SendControlCommandAsync frames that body with CommandTc and its length before parsing the reply.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using DeviceType = quadavan.ServiceCore.Shared.DeviceType;

namespace quadavan.Services.Controls
{
    /// <summary>
    /// Plain Door accepts only DoorOpen, and only DoorC takes the mode request and temporary open
    /// and close commands, although the table below maps them for every instance.
    /// </summary>
    [Command(DeviceType.Door, ControlCommand.DoorOpen)]
    [Command(DeviceType.DoorA, ControlCommand.DoorOpen)]
    [Command(DeviceType.DoorA, ControlCommand.DoorForceClose)]
    [Command(DeviceType.DoorA, ControlCommand.DoorClose)]
    [Command(DeviceType.DoorA, ControlCommand.DoorOpenStop)]
    [Command(DeviceType.DoorA, ControlCommand.DoorTimeout)]
    [Command(DeviceType.DoorA, ControlCommand.DoorEnable)]
    [Command(DeviceType.DoorB, ControlCommand.DoorOpen)]
    [Command(DeviceType.DoorB, ControlCommand.DoorForceClose)]
    [Command(DeviceType.DoorB, ControlCommand.DoorClose)]
    [Command(DeviceType.DoorB, ControlCommand.DoorOpenStop)]
    [Command(DeviceType.DoorB, ControlCommand.DoorTimeout)]
    [Command(DeviceType.DoorB, ControlCommand.DoorEnable)]
    [Command(DeviceType.DoorC, ControlCommand.DoorOpen)]
    [Command(DeviceType.DoorC, ControlCommand.DoorForceClose)]
    [Command(DeviceType.DoorC, ControlCommand.DoorClose)]
    [Command(DeviceType.DoorC, ControlCommand.DoorOpenStop)]
    [Command(DeviceType.DoorC, ControlCommand.DoorTimeout)]
    [Command(DeviceType.DoorC, ControlCommand.DoorEnable)]
    [Command(DeviceType.DoorC, ControlCommand.DoorModeRequest)]
    [Command(DeviceType.DoorC, ControlCommand.DoorModeRequestOff)]
    [Command(DeviceType.DoorC, ControlCommand.DoorTemporaryOpen)]
    [Command(DeviceType.DoorC, ControlCommand.DoorTemporaryClose)]
    internal class DoorControl : BaseControl
    {
        /// <summary>
        /// Unlike DgpControl this table does not depend on the connection's model, so it is built
        /// once per instance.
        /// </summary>
        public DoorControl(ControlCommand controlCommand)
        {
            _command = controlCommand;
            _commandProtocolMap = new Dictionary<ControlCommand, byte>();
            _commandProtocolMap.Add(ControlCommand.DoorClose, Protocol.DoorClose);
            _commandProtocolMap.Add(ControlCommand.DoorForceClose, Protocol.DoorForceClose);
            _commandProtocolMap.Add(ControlCommand.DoorTimeout, Protocol.DoorTimeout);
            _commandProtocolMap.Add(ControlCommand.DoorOpen, Protocol.DoorOpen);
            _commandProtocolMap.Add(ControlCommand.DoorOpenStop, Protocol.DoorOpenStop);
            _commandProtocolMap.Add(ControlCommand.DoorEnable, Protocol.DoorEnable);
            _commandProtocolMap.Add(ControlCommand.DoorModeRequest, Protocol.DoorModeRequest);
            _commandProtocolMap.Add(ControlCommand.DoorModeRequestOff, Protocol.DoorModeRequestOff);
            _commandProtocolMap.Add(ControlCommand.DoorTemporaryClose, Protocol.DoorTemporaryClose);
            _commandProtocolMap.Add(ControlCommand.DoorTemporaryOpen, Protocol.DoorTemporaryOpen);
        }

        public override Task<ErrorCode> ExecuteCommandAsync(ICommsConnection commsConnection, string deviceUid)
        {
            List<byte> applicationData = new List<byte>
            {
                GetCommandHeader(),
                (byte)UidHelper.GetDeviceNumber(deviceUid)
            };
            if (_command == ControlCommand.DoorTimeout)
            {
                // DoorTimeout carries one byte from the switch parameter, cast so values above 255
                // keep only their low byte; without a parameter, 5 is sent.
                int? timeout = ControlHelper.ParseParameterNumber(_parameters, ActionParameterType.Switch);
                if (timeout.HasValue)
                {
                    applicationData.Add((byte)timeout);
                }
                else
                {
                    applicationData.Add(5);
                }
            }
            else if (_command == ControlCommand.DoorTemporaryOpen || _command == ControlCommand.DoorTemporaryClose)
            {
                // Temporary open and close carry a fixed extra byte of 1; other commands send
                // header and device number only.
                applicationData.Add(1);
            }

            // Example: DoorTimeout for device 2 with no parameter gives body h, 2, 5 and packet
            // CommandTc, 3, h, 2, 5.
            return SendControlCommandAsync(commsConnection, applicationData);
        }

        /// <summary>
        /// Protected so subclasses can reuse the same CommandTc framing; the length byte counts
        /// only the body, not itself or the command byte.
        /// </summary>
        protected async Task<ErrorCode> SendControlCommandAsync(ICommsConnection commsConnection, IList<byte> body)
        {
            var controlCommand = new List<byte>();
            controlCommand.Add(Protocol.CommandTc);
            controlCommand.Add((byte)body.Count);
            controlCommand.AddRange(body);
            return ParseResponseResult(await commsConnection.SendPacketAsync(controlCommand.ToArray()));
        }
    }
}
