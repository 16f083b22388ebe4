using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Service that sends configuration for door and lift. Use when device type is DOOR_CONTROLLER or LIFT_CONTROLLER.
    /// </summary>
    class SendStdDoorLiftConfig : SendDoorEventFlagTriggerConfig
    {
        protected SubHeader _subHeader;

        public SendStdDoorLiftConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }
        /// <summary>
        /// The delete packet is only sent when the device type maps to a known header. Otherwise
        /// error stays SUCCESS, so the event-flag and name deletion below still run.
        /// </summary>
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode error = ErrorCode.SUCCESS;

            Header header = GetConfigHeader(UidHelper.GetDeviceType(deviceUid));

            if (header != Header.UNKNOWN_HEADER)
            {
                // The length byte 0x02 counts the two bytes after it: the sub-header and the
                // device number.
                List<byte> payload = [(byte)header, 0x02, (byte)_subHeader, (byte)UidHelper.GetDeviceNumber(deviceUid)];
                error = await SendPacketToController(payload);
            }

            if (ErrorCodeHelper.CheckErrorCodeAndContinue(error))
            {
                await DeleteDoorEventFlagConfig();

                // for door and lift, the delete config also means it won't have name associated with it.
                error = await DeleteEntityNameAsync(_msg.DeviceUid);
            }
            return error;
        }
    }
}
