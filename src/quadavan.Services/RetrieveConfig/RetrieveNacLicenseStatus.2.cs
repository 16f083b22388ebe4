/*
 * Compares the license reported by a NAC's hardware with the one stored in its grouped options.
 * ExecuteCommandAsync runs only for a cached device whose model is 14. It sends a lift options
 * summary request, stores the first parsed packet and, if mismatchEventInfo has been set by then,
 * raises that event. DecodePacket reads a 24-bit license value. If the value is lower than the
 * stored one, DecodePacket records a mismatch event instead of updating. Otherwise it writes the
 * new value into the options.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.WMS)]
    internal class RetrieveNacLicenseStatus : RetrieveNacOptionsConfig
    {
        /// <summary>
        /// Set by DecodePacket when the hardware license is lower, and read afterwards by
        /// ExecuteCommandAsync.
        /// </summary>
        private EventCosInfo mismatchEventInfo;

        public RetrieveNacLicenseStatus(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decode the packet
            var data = LoadNacGroupedData();

            if (data.CommonDgpOptions != null)
            {
                // A missing stored license counts as 0, so any hardware value passes the check and
                // is taken.
                int currentLicenseStatus = data.CommonDgpOptions.LicenseStatus ?? 0;
                int index = 3;
                // The license is a 24-bit value starting at offset 3.
                int newLicenseStatus = TcUtility.GetUInt24(packet, ref index);

                // The true branch means the hardware reports fewer doors or users than stored. It
                // builds the event text and returns null without changing the options.
                if (IsLicenseMatched(currentLicenseStatus, newLicenseStatus))
                {
                    // Bit 0 selects 8 doors when set and 4 when clear. The second byte selects
                    // users: 0 is 2000, 1 is 65535 and 2 is 250000. Other values leave 2000 here
                    // but 0 for the hardware side.
                    int currentDoorCount = (currentLicenseStatus & 0x01) > 0 ? 8 : 4;
                    int currentUserCount = 2000;
                    var currentUserOption = (currentLicenseStatus >> 8) & 0xff;
                    if (currentUserOption == 0)
                        currentUserCount = 2000;
                    else if (currentUserOption == 1)
                        currentUserCount = 65535;
                    else if (currentUserOption == 2)
                        currentUserCount = 250000;

                    int newDoorCount = (newLicenseStatus & 0x01) > 0 ? 8 : 4;
                    int newUserCount = 0;
                    var newUserOption = (newLicenseStatus >> 8) & 0xff;
                    if (newUserOption == 0)
                        newUserCount = 2000;
                    else if (newUserOption == 1)
                        newUserCount = 65535;
                    else if (newUserOption == 2)
                        newUserCount = 250000;

                    int deviceNumber = UidHelper.GetDeviceNumber(_msg.StartUid);
                    string deviceUid = UidHelper.BuildDeviceUid(DeviceType.NAC, _controllerData.Id, deviceNumber);
                    mismatchEventInfo = new EventCosInfo
                    {
                        DeviceUid = deviceUid,
                        EventCode = EventCode.INVALID_EVENT_OP_CODE,
                        ControllerId = _controllerData.Id,
                        EventInfoData = new EventInfoData(),
                    };
                    mismatchEventInfo.EventInfoData.OtherInfo = $"(LordaVo: Doors {currentDoorCount}, Users {currentUserCount} vs Hardware: Doors {newDoorCount}, Users {newUserCount})";

                    // Returning null keeps the stored license unchanged.
                    return null;
                }

                // We use the NAC license status
                data.CommonDgpOptions.LicenseStatus = newLicenseStatus;

                return JsonSerializer.Serialize(data);
            }

            return null;
        }

        /// <summary>
        /// Each byte field is compared on its own. Stored 0x0101 against hardware 0x0001 returns
        /// true, because 0x0000 &lt; 0x0100.
        /// </summary>
        private bool IsLicenseMatched(int currentLicenseStatus, int newLicenseStatus)
        {
            // compare the Doors and Users count
            return ((newLicenseStatus & 0xff) < (currentLicenseStatus & 0xff)
                || (newLicenseStatus & 0xff00) < (currentLicenseStatus & 0xff00));
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.StartUid);
            string sUid = UidHelper.BuildDeviceUid(DeviceType.NAC, _controllerData.Id, deviceNumber);
            CachedInfo data = CachedManager.Instance.GetDbDeviceInfo(sUid);

            // Other models send nothing and still return SUCCESS.
            if (data.Model != null && data.Model == 14)
            {
                // Prepare packet data
                var commandBytes = new List<byte>();
                commandBytes.Add((byte)GalbevexProtocol.Header.NAC_LIFT_SUMMARY);
                // Byte order is header, operation 0x01, then sub-header. The device number doubles
                // as the group number for the shell header, which is left out for 16.
                commandBytes.Add((byte)0x01);  // Operation
                commandBytes.Add((byte)GalbevexProtocol.SubHeader.LIFT_UPDATE_OPTIONS);
                if (deviceNumber != 16)
                    GalbevexProtocol.AddUnitShellHeader(commandBytes, deviceNumber);

                var response = await SendToController(commandBytes.ToArray());
                if (response == null)
                    return ErrorCode.CMD_SEND_FAIL;

                var packets = ParseResponsePacket(response);

                if (packets.Count > 0)
                {
                    // Only the first parsed packet is stored, with record number 0x00.
                    await StoreRecord(packets[0], 0x00);
                }

                // Send the Failed event
                if (mismatchEventInfo != null)
                    await EventServiceClient.RaiseEventAsync(mismatchEventInfo, false);
            }

            return ErrorCode.SUCCESS;
        }
    }
}
