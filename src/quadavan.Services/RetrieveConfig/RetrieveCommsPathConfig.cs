/*
 * Reads the configuration of a range of communication paths from a panel and builds a
 * CommsPathGroupData for each path. ExecuteCommandAsync sends one four-byte request per subtype
 * for each path number, and the reply decoders fill the shared _commsPathGroupData one section at
 * a time. The group is cleared before each path, and only the user-authentication decoder, which
 * handles the last subtype, serializes the whole group to JSON. After SetUltraSyncPath, only the
 * common subtype is requested, and replies are decoded without calling the base create and update
 * steps.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.Core.Shared;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.CommPath)]
    partial class RetrieveCommsPathConfig : RetrieveBaseConfig, IRetrieveCommand
    {
        /// <summary>
        /// Collects the sections decoded for the current path; ExecuteCommandAsync resets it field
        /// by field at the start of each path.
        /// </summary>
        CommsPathGroupData _commsPathGroupData = new CommsPathGroupData();
        /// <summary>
        /// Name read from record 0 of a reply and reused for later records.
        /// </summary>
        string _name;
        /// <summary>
        /// Set only by SetUltraSyncPath and never cleared; it changes both the request list and how
        /// replies are handled.
        /// </summary>
        bool _ultraSyncPath;
        /// <summary>
        /// Holds the most recently decoded common section; it starts as an empty object, so it is
        /// not null before any reply is decoded.
        /// </summary>
        public CommsPathCommonData CommonSettings { get; set; }

        public RetrieveCommsPathConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            // Becomes the first byte of every request built in ExecuteCommandAsync.
            _header = Header.CommandAt;
            CommonSettings = new CommsPathCommonData();
        }
        protected override string GetDeviceName(byte[] packet)
        {
            // The byte at index 2 is the record number, and only record 0 has the 16-byte name
            // read at offset 37; for any other record the cached name is returned, which is null
            // if this instance has not seen record 0.
            var currentRecord = TcUtility.GetByte(packet, 2);
            if (currentRecord == 0) _name = TcUtility.GetName(packet, 37, 16);
            return _name;
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // The record number passed to the base class is read from byte 3.
            return TcUtility.GetByte(packet, 3);
        }
        string DecodeCommsPathCommonPacket(byte[] packet, SubHeader subType)
        {
            // Fields start after the first four bytes, and each GetByte or GetUInt16 call with ref
            // offset moves past what it read, so the order of the lines below follows the packet
            // layout.
            int offset = 4;
            var commonData = new CommsPathCommonData();
            commonData.SubType = (byte)subType;
            commonData.Priority = TcUtility.GetByte(packet, ref offset);
            commonData.Location = TcUtility.GetByte(packet, ref offset);
            commonData.Slot = TcUtility.GetByte(packet, ref offset);
            // The enabled byte goes into the base-class _deviceEnabled field, not into commonData;
            // any non-zero value means enabled.
            _deviceEnabled = TcUtility.GetByte(packet, ref offset) > 0;
            commonData.BackupForPath = TcUtility.GetByte(packet, ref offset);
            commonData.ReportFormat = TcUtility.GetByte(packet, ref offset);
            commonData.SubFormat = TcUtility.GetByte(packet, ref offset);
            commonData.FormatFlags = TcUtility.GetByte(packet, ref offset);
            commonData.FilterFlags = TcUtility.GetByte(packet, ref offset);
            commonData.ReportingFlags = TcUtility.GetByte(packet, ref offset);
            var filterType = TcUtility.GetUInt16(packet, ref offset);
            // One 16-bit value holds either an area or an area group: a non-zero low byte is the
            // area, otherwise the high byte is the group. For 0x0005, FilterArea is 5; for 0x0300
            // the low byte is 0, so FilterAreaGroup is 3.
            if ((filterType & 0xFF) > 0) commonData.FilterArea = Convert.ToByte(filterType & 0xFF);
            else commonData.FilterAreaGroup = Convert.ToByte((filterType >> 8) & 0xFF);
            commonData.Timezone = TcUtility.GetByte(packet, ref offset);
            commonData.StationNumber = TcUtility.GetUInt16(packet, ref offset);
            // GetAccountNumber takes offset by value, so the next line skips its three bytes by
            // hand.
            commonData.AccountNumber = GetAccountNumber(packet, offset);
            offset += 3;
            commonData.MessageRetries = TcUtility.GetByte(packet, ref offset);
            commonData.WaitTimeBetweenConnections = TcUtility.GetByte(packet, ref offset);
            commonData.MessagAckTimeout = TcUtility.GetUInt16(packet, ref offset);
            // The PIN is encrypted with CryptoPrivate before it is stored.
            commonData.SecPassword = CryptoPrivate.Encrypt(TcUtility.GetBCDPin(packet, ref offset, 10));
            commonData.PasswordAttempts = TcUtility.GetByte(packet, ref offset);
            commonData.TestOption = TcUtility.GetByte(packet, ref offset);
            commonData.TestCallHour = TcUtility.GetByte(packet, ref offset);
            commonData.TestCallMinute = TcUtility.GetByte(packet, ref offset);
            commonData.HeartbeatTimeout = TcUtility.GetUInt16(packet, ref offset);
            // The 16 bytes after the heartbeat timeout are not decoded.
            offset += 16;
            commonData.TestDayOfWeek = TcUtility.GetByte(packet, ref offset);
            commonData.MultibreakAlarmTimeout = TcUtility.GetByte(packet, ref offset);
            commonData.ConnectionTimeout = TcUtility.GetByte(packet, ref offset);
            commonData.ConnectionRetries = TcUtility.GetByte(packet, ref offset);
            commonData.ExtraFlags = TcUtility.GetByte(packet, ref offset);
            _commsPathGroupData.CommonData = commonData;
            // The common data is stored in the group and also exposed through CommonSettings; in
            // UltraSync mode only this subtype is requested, so the decoder that serializes the
            // group never runs.
            CommonSettings = commonData;
            // Returns null because the group is not complete until the user-authentication reply
            // arrives.
            return null;
        }

        string DecodeCommsPathPhonePacket(byte[] packet, SubHeader subType)
        {
            int offset = 4;
            var phoneData = new CommsPathPhoneData();
            phoneData.SubType = (byte)subType;
            phoneData.ModemFlags = TcUtility.GetByte(packet, ref offset);
            phoneData.NoOfRings = TcUtility.GetByte(packet, ref offset);
            phoneData.NoOfCalls = TcUtility.GetByte(packet, ref offset);
            // The three BCD numbers are read back to back, and each GetBCDPin call moves offset
            // past its field.
            phoneData.PABX = TcUtility.GetBCDPin(packet, ref offset);
            phoneData.Phone1 = TcUtility.GetBCDPin(packet, ref offset);
            phoneData.Phone2 = TcUtility.GetBCDPin(packet, ref offset);
            phoneData.RedialCount = TcUtility.GetByte(packet, ref offset);
            _commsPathGroupData.PhoneData = phoneData;
            return null;
        }

        string DecodeCommsPathIpSettingPacket(byte[] packet, SubHeader subType)
        {
            int offset = 4;
            var ipData = new CommsPathIPData();
            ipData.SubType = (byte)subType;
            ipData.IPFlags = TcUtility.GetByte(packet, ref offset);
            ipData.ListenPort = TcUtility.GetUInt16(packet, ref offset);
            ipData.CISIP = TcUtility.GetIpAddress(packet, ref offset);
            ipData.SendPort = TcUtility.GetUInt16(packet, ref offset);
            // A non-zero length byte means a name of that many bytes follows, and it replaces the
            // address already stored in CISIP.
            var length = TcUtility.GetByte(packet, ref offset);
            if (length > 0)
            {
                ipData.CISIP = TcUtility.GetName(packet, offset, length);
            }

            _commsPathGroupData.IPData = ipData;
            return null;
        }

        string DecodeCommsPathEncryptionSettingPacket(byte[] packet, SubHeader subType)
        {
            int offset = 1;
            var NumberOfItems = TcUtility.GetByte(packet, ref offset);
            offset = NumberOfItems + 1;
            byte encryption = TcUtility.GetByte(packet, ref offset);

            // Encryption data is created when absent, then updated; a type of 0 also clears the key.
            if (_commsPathGroupData.EncryptionData == null)
            {
                _commsPathGroupData.EncryptionData = new() { SubType = (byte)subType };
            }
            if (_commsPathGroupData.EncryptionData != null)
            {
                if (_commsPathGroupData.EncryptionData.EncryptionType != encryption)
                {
                    _commsPathGroupData.EncryptionData.EncryptionType = encryption;
                    if (encryption == 0)
                    {
                        _commsPathGroupData.EncryptionData.EncryptionKey = null;
                    }
                }
            }

            return null;
        }

        string DecodeCommsPathRequesUserAuthenticationPacket(byte[] packet, SubHeader subType)
        {
            int offset = 4;
            var requesUserAuthenticationData = new CommsPathRequesUserAuthenticationData();
            requesUserAuthenticationData.SubType = (byte)subType;
            // The username is a fixed 30-byte field and the password a fixed 16-byte field;
            // trailing spaces are trimmed from both, and the password is encrypted before it is
            // stored.
            requesUserAuthenticationData.Username = TcUtility.GetName(packet, offset, 30).TrimEnd();
            offset = offset + 30;
            requesUserAuthenticationData.Password = CryptoPrivate.Encrypt(TcUtility.GetName(packet, offset, 16).TrimEnd());
            _commsPathGroupData.RequesUserAuthenticationData = requesUserAuthenticationData;
            // This is the last subtype of a path, so the result is the whole group, including the
            // sections decoded from earlier replies for the same path.
            return JsonSerializer.Serialize(_commsPathGroupData);
        }

        /// <summary>
        /// Builds a little-endian 24-bit number from three bytes: 0x01, 0x02, 0x03 give 0x030201,
        /// which is 197121. Bytes past the end of the packet are skipped and count as zero, so a
        /// short packet gives a smaller value instead of an exception.
        /// </summary>
        int GetAccountNumber(byte[] packet, int offset)
        {
            int accountNumber = 0;
            for (var i = 0; i < 3; i++)
            {
                if (packet.Length > (offset + i))
                {
                    accountNumber += packet[offset + i] << (8 * i);
                }
            }
            return accountNumber;
        }
        public async Task<ErrorCode> ExecuteCommandAsync()
        {
            var error = ErrorCode.NoError;

            // The start and end path numbers come from the message UIDs, and both ends of the
            // range are included.
            var start = UidHelper.GetDeviceNumber(_msg.StartUid);
            var end = UidHelper.GetDeviceNumber(_msg.EndUid);

            List<SubHeader> subType = new List<SubHeader>();
            subType.Add(SubHeader.GetPathCommon);
            // UltraSync paths request only the common section.
            if (!_ultraSyncPath)
            {
                subType.Add(SubHeader.GetPathPhone);
                subType.Add(SubHeader.GetPathIP);
                subType.Add(SubHeader.GetPathEncryption);
                subType.Add(SubHeader.PathRequestUserAuthentication);
            }
            try
            {
                for (int id = start; id <= end; id++)
                {
                    // Clearing the sections keeps data from the previous path out of this path's
                    // group.
                    _commsPathGroupData.CommonData = null;
                    _commsPathGroupData.PhoneData = null;
                    _commsPathGroupData.IPData = null;
                    _commsPathGroupData.EncryptionData = null;
                    _commsPathGroupData.RequesUserAuthenticationData = null;
                    foreach (var subtype in subType)
                    {
                        // Request layout: header, subtype, path number, and the last path number
                        // of the range.
                        List<byte> retrievePacket = new List<byte>
                        {
                            (byte)_header,
                            (byte) subtype,
                            (byte) id,
                            (byte) end
                        };
                        // Each request is awaited before the next one is sent, which keeps the
                        // subtype order.
                        await RetrieveConfigDataAsync(retrievePacket);
                    }
                }
                await RaiseRetrievingEventAsync(EventCode.SiCorErrCodCommFail);
            }
            catch (Exception)
            {
                // Any exception during retrieval is reported as DbSaveError and is not rethrown.
                error = ErrorCode.DbSaveError;
            }
            return error;
        }
        /// <summary>
        /// Must be called before ExecuteCommandAsync, which reads the flag when it builds the
        /// subtype list; nothing switches it back.
        /// </summary>
        public void SetUltraSyncPath()
        {
            _ultraSyncPath = true;
        }

        protected override async Task CreateDeviceConfigAsync(byte[] packet, int subType, quadavan.Entities.Device entity)
        {
            // In UltraSync mode the reply is only decoded into this class's fields, and the base
            // handling of the entity is skipped.
            if (_ultraSyncPath)
            {
                DecodePacket(packet);
                return;
            }
            await base.CreateDeviceConfigAsync(packet, subType, entity);
        }

        protected override void UpdateExistingConfig(byte[] packet, quadavan.Entities.DeviceConfig config)
        {
            // Same UltraSync branch as CreateDeviceConfigAsync: the reply is only decoded, and the
            // base update of config is skipped.
            if (_ultraSyncPath)
            {
                DecodePacket(packet);
                return;
            }
            base.UpdateExistingConfig(packet, config);
        }
    }
}
