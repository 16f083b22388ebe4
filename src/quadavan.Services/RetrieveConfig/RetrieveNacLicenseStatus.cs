/*
 * Reads the 24-bit license value from a panel and compares it with the one already stored in the
 * grouped options. ExecuteCommandAsync first checks the device cache, sends a single
 * general-information request and passes the first parsed reply to StoreRecord. It then raises a
 * mismatch event if DecodePacket recorded one. When the new value is not smaller, it is written
 * into the stored options. When it is smaller, the stored value is kept and an event text is built
 * that shows the door and user counts of each value.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.NacLicenseStatus)]
    internal class RetrieveNacLicenseStatus : RetrieveNacOptionsConfig
    {
        /// <summary>
        /// This is set only by DecodePacket and is read at the end of ExecuteCommandAsync. Nothing
        /// shown clears it, so a value set during one call stays on this instance.
        /// </summary>
        EventCosInfo mismatchEventInfo = null;

        public RetrieveNacLicenseStatus(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override string DecodePacket(byte[] packet)
        {
            NacGroupedData existingData = LoadNacGroupedData();
            // Without existing common options there is nothing to compare against, so null is
            // returned.
            if (existingData.CommonDgpOptions != null)
            {
                int currentLicenseStatus = (int)(existingData.CommonDgpOptions.LicenseStatus ?? 0);
                int startIndex = 3;
                // The license value is read as 3 bytes starting at offset 3.
                int newLicenseStatus = TcUtility.GetUInt24(packet, ref startIndex);
                // IsLicenseMatched returns true when the new value is smaller in either its low
                // byte or its second byte. In that case no update is returned.
                if (IsLicenseMatched(currentLicenseStatus, newLicenseStatus))
                {
                    // Bit 0 gives 8 doors when set and 4 when clear. The second byte picks the
                    // user tier: 0 gives 2000 users, 1 gives 65535 and 2 gives 250000. Any other
                    // tier leaves the current count at 2000 and the new count at 0.
                    int currentNoOfDoors = ((currentLicenseStatus & 0x01) > 0) ? 8 : 4;
                    int currentNoOfUsers = Convert.ToInt32((currentLicenseStatus >> 8) & 0xFF);
                    int currentUsersCount = 2000;
                    if (currentNoOfUsers == 0) currentUsersCount = 2000;
                    if (currentNoOfUsers == 1) currentUsersCount = 65535;
                    if (currentNoOfUsers == 2) currentUsersCount = 250000;

                    int newNoOfDoors = ((newLicenseStatus & 0x01) > 0) ? 8 : 4;
                    int newNoOfUsers = Convert.ToInt32((newLicenseStatus >> 8) & 0xFF);
                    int newUsersCount = 0;
                    if (newNoOfUsers == 0) newUsersCount = 2000;
                    if (newNoOfUsers == 1) newUsersCount = 65535;
                    if (newNoOfUsers == 2) newUsersCount = 250000;

                    int devNo = UidHelper.GetDeviceNumber(_msg.StartUid);
                    // The event uses the same Dvr device UID that ExecuteCommandAsync looks up.
                    String deviceUid = UidHelper.BuildDeviceUid(DeviceType.Dvr, _controllerData.Id, devNo);

                    // software license mismatch with hardware license
                    string productName = "LordaVo";
                    mismatchEventInfo = new EventCosInfo
                    {
                        DeviceUid = deviceUid,
                        EventCode = EventCode.NacLicenseMismatch,
                        ControllerId = _controllerData.Id,
                        EventInfoData = new EventInfoData()
                    };
                    // For example, a stored value of 0x0101 and a new value of 0x0001 give "Doors
                    // 8, Users 65535" against "Doors 8, Users 2000".
                    mismatchEventInfo.EventInfoData.OtherInfo = $"({productName}: Doors {currentNoOfDoors}, Users {currentUsersCount} vs Hardware: Doors {newNoOfDoors}, Users {newUsersCount})";
                    return null;
                }

                existingData.CommonDgpOptions.LicenseStatus = newLicenseStatus;
                return JsonSerializer.Serialize(existingData);
            }

            return null;
        }

        private bool IsLicenseMatched(int currentLicenseStatus, int newLicenseStatus)
        {
            // The two bytes are compared separately. A value of 0x0200 against 0x0101 returns
            // true, because its low byte is smaller, even though its second byte is larger.
            return ((newLicenseStatus & 0x00FF) < (currentLicenseStatus & 0x00FF)) || ((newLicenseStatus & 0xFF00) < (currentLicenseStatus & 0xFF00));
        }

        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            int devNo = UidHelper.GetDeviceNumber(_msg.StartUid);
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.Dvr, _controllerData.Id, devNo);
            CachedInfo cachedInfo = CachedManager.Instance.GetDbDeviceInfo(deviceUid);
            // If the cache does not hold a Dvr model for this UID, the method returns NoError
            // without sending anything.
            if (!cachedInfo.Model.HasValue || cachedInfo.Model.Value != (byte)DeviceType.Dvr)
            {
                // if device is not defined in panel, no need to resync config
                return ErrorCode.NoError;
            }

            List<byte> cmdPacket = new List<byte>
            {
                (byte) GalbevexProtocol.Header.DgpDiagnostics,
                (byte) GalbevexProtocol.SubHeader.DiagnosticDgpGeneralInformation,
                (byte) GalbevexProtocol.SubTag.CommonLicense
            };

            // Device number 16 is sent with no unit shell header. Any other number gets one.
            if (devNo != 16)
            {
                GalbevexProtocol.AddUnitShellHeader(cmdPacket, devNo);
            }
            byte[] response = await SendToController(cmdPacket.ToArray());
            if (response == null)
            {
                return ErrorCode.CommunicationError;
            }
            List<byte[]> packets = RetrieveBaseConfig.ParseResponsePacket(response);
            // Only the first parsed packet is stored, with record number 0.
            if (packets.Count > 0)
            {
                await StoreRecord(packets[0], 0);
            }

            // Raise license mismatch event if exists
            if (mismatchEventInfo != null)
            {
                await EventServiceClient.RaiseEventAsync(mismatchEventInfo, (byte)NacMessageId.DeviceEvent, 0);
            }

            return ErrorCode.NoError;
        }
    }
}
