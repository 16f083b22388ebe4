/*
 * Deletes a standard door or lift device's configuration from the controller. It sends a delete
 * packet built from the device's configuration header, sub-header and door number, then removes
 * the door event flag configuration and clears the entity name. The sub-header comes from the
 * _subHeader field, which nothing shown here assigns.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;


namespace quadavan.Services.SendConfig
{
    class SendStdDoorLiftConfig : SendDoorEventFlagTriggerConfig
    {
        protected SubHeader _subHeader;

        public SendStdDoorLiftConfig(ICommsConnection commsConnection) : base(commsConnection)
        {             
        }

        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            var errorCode = ErrorCode.Success;

            var header = GalbevexProtocol.GetConfigHeader(UidHelper.GetDeviceType(deviceUid));
            // A zero header means the device type has no configuration header, so no delete packet
            // is sent, but the follow-up cleanup still runs with errorCode left at Success.
            if (header != 0)
            {
                List<byte> deleteConfigPayload = new List<byte>();
                deleteConfigPayload.Add((byte)header);
                // Length byte: exactly two bytes (sub-header and door number) follow it.
                deleteConfigPayload.Add(2);
                deleteConfigPayload.Add((byte)_subHeader);
                int doorNo = UidHelper.GetDeviceNumber(deviceUid);
                deleteConfigPayload.Add((byte)doorNo);

                errorCode = await SendPacketToController(deleteConfigPayload);
            }

            // Event flags and the name are cleared only when the controller's reply allows
            // continuing.
            if (ErrorCodeHelper.CheckErrorCodeAndContinue(errorCode))
            {
                await DeleteDoorEventFlagConfig();
                //delete name
                errorCode = await SendEntityNameAsync(_msg.DeviceUid, string.Empty);
            }

            return errorCode;
        }
    }
}
