/*
 * Retrieves comms path settings for a range of devices by sending one request per device and
 * sub-type, then decoding each reply into one section of a shared CommsPathGroupData. The common,
 * phone, IP, encryption and user authentication decoders each fill their own section. The user
 * authentication decoder is requested last and serializes the whole group to JSON. In UltraSync
 * mode only the common sub-type is requested, replies go straight to DecodePacket, and the decoded
 * common section is exposed through CommonSettings. The group is cleared before each device, so
 * one device's sections do not reach the next device's JSON.
 */
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using quadavan.Configurations;
using quadavan.Entities;
using quadavan.EntityFrameworkCore.Repositories;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.DEVICE_TYPE_COMMS_PATH)]
    internal partial class RetrieveCommsPathConfig : RetrieveBaseConfig, IRetrieveCommand
    {
        /// <summary>
        /// instance that hold combine data of CommsPath
        /// </summary>
        private CommsPathGroupData _commsPathGroupData = new CommsPathGroupData();
        /// <summary>
        /// Cached across packets: GetDeviceName overwrites it only on a qualifying packet and
        /// returns the last value otherwise.
        /// </summary>
        private string _name;
        /// <summary>
        /// Set only by SetUltraSyncPath, so that call must come before ExecuteCommandAsync; it
        /// shrinks the request list and reroutes reply handling.
        /// </summary>
        private bool _ultraSyncPath = false;

        /// <summary>
        /// It's 'CommsPath #' from intellisense
        /// </summary>
        public CommsPathCommonData CommonSettings { get; set; }

        public RetrieveCommsPathConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            // The header becomes the first byte of every request that ExecuteCommandAsync builds.
            _header = Header.HEADER_CONFIG;
            CommonSettings = new CommsPathCommonData();
        }

        protected override string GetDeviceName(byte[] packet)
        {
            // The name is read only when byte 2 is zero; for any other packet the previously
            // cached name is returned, which is null if none has been read yet.
            if (TcUtility.GetByte(packet, 2, 0) == 0) _name = TcUtility.GetName(packet, 37, 16);
            return _name;
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            return TcUtility.GetByte(packet, 3, 0);
        }

        #region DecodeCommsPathPackets

        private string DecodeCommsPathCommonPacket(byte[] packet, SubHeader subType)
        {
            CommsPathCommonData data = new CommsPathCommonData()
            {
                SubType = (byte)subType
            };

            int offset = 4;

            data.Priority = TcUtility.GetByte(packet, ref offset, 0);
            data.Location = TcUtility.GetByte(packet, ref offset, 0);
            data.Slot = TcUtility.GetByte(packet, ref offset, 0);
            // The enable byte goes into the inherited _deviceEnabled rather than into data, and
            // any nonzero value counts as enabled.
            _deviceEnabled = TcUtility.GetByte(packet, ref offset, 0) > 0;
            data.BackupForPath = TcUtility.GetByte(packet, ref offset, 0);
            data.ReportFormat = TcUtility.GetByte(packet, ref offset, 0);
            data.SubFormat = TcUtility.GetByte(packet, ref offset, 0);
            data.FormatFlags = TcUtility.GetByte(packet, ref offset, 0);
            data.FilterFlags = TcUtility.GetByte(packet, ref offset, 0);
            data.ReportingFlags = TcUtility.GetByte(packet, ref offset, 0);

            var filter = TcUtility.GetUInt16(packet, ref offset);

            // Only one of the two filters is stored. For example, 0x0305 gives FilterArea 5 and
            // leaves the group unset, while 0x0300 gives FilterAreaGroup 3.
            if ((filter & 0x00FF) > 0)
            {
                data.FilterArea = (byte)(filter & 0x00FF);
            }
            else
            {
                data.FilterAreaGroup = (byte)((filter >> 8) & 0x00FF);
            }

            data.Timezone = TcUtility.GetByte(packet, ref offset, 0);
            data.StationNumber = TcUtility.GetUInt16(packet, ref offset);
            // GetAccountNumber takes offset by value, so the next line moves offset past the three
            // account bytes.
            data.AccountNumber = GetAccountNumber(packet, offset);
            offset += 3;
            data.MessageRetries = TcUtility.GetByte(packet, ref offset, 0);
            data.WaitTimeBetweenConnections = TcUtility.GetByte(packet, ref offset, 0);
            data.MessagAckTimeout = TcUtility.GetUInt16(packet, ref offset);
            // The BCD PIN is encrypted before it is stored, so the plain value never reaches data.
            data.SecPassword = CryptoPrivate.Encrypt(TcUtility.GetBCDPin(packet, ref offset, 10));
            data.PasswordAttempts = TcUtility.GetByte(packet, ref offset, 0);
            data.TestOption = TcUtility.GetByte(packet, ref offset, 0);
            data.TestCallHour = TcUtility.GetByte(packet, ref offset, 0);
            data.TestCallMinute = TcUtility.GetByte(packet, ref offset, 0);
            data.HeartbeatTimeout = TcUtility.GetUInt16(packet, ref offset);

            /// skip [undefined[16]: ignore]
            offset += 16;

            data.TestDayOfWeek = TcUtility.GetByte(packet, ref offset, 0);
            data.MultibreakAlarmTimeout = TcUtility.GetByte(packet, ref offset, 0);
            data.ConnectionTimeout = TcUtility.GetByte(packet, ref offset, 0);
            data.ConnectionRetries = TcUtility.GetByte(packet, ref offset, 0);
            data.ExtraFlags = TcUtility.GetByte(packet, ref offset, 0);

            // The same object goes into the group for serialization and into CommonSettings, which
            // is the path UltraSync callers read.
            _commsPathGroupData.CommonData = data;
            CommonSettings = data;

            // Returns null because only the user authentication decoder produces the group JSON.
            return null;
        }

        private string DecodeCommsPathPhonePacket(byte[] packet, SubHeader subType)
        {
            CommsPathPhoneData data = new CommsPathPhoneData()
            {
                SubType = (byte)subType
            };

            int offset = 4;

            data.ModemFlags = TcUtility.GetByte(packet, ref offset, 0);
            data.NoOfRings = TcUtility.GetByte(packet, ref offset, 0);
            data.NoOfCalls = TcUtility.GetByte(packet, ref offset, 0);
            data.PABX = TcUtility.GetBCDPin(packet, ref offset);
            data.Phone1 = TcUtility.GetBCDPin(packet, ref offset);
            data.Phone2 = TcUtility.GetBCDPin(packet, ref offset);
            data.RedialCount = TcUtility.GetByte(packet, ref offset, 0);

            _commsPathGroupData.PhoneData = data;

            return null;
        }

        private string DecodeCommsPathIpSettingPacket(byte[] packet, SubHeader subType)
        {
            CommsPathIPData data = new CommsPathIPData()
            {
                SubType = (byte)subType
            };

            int offset = 4;

            data.IPFlags = TcUtility.GetByte(packet, ref offset, 0);
            data.ListenPort = TcUtility.GetUInt16(packet, ref offset);
            data.CISIP = SystemExtensionMethods.GetIpAddress(TcUtility.GetByteArray(packet, ref offset, TcUtility.IP_ADDRESS_BYTE_LENGTH));
            data.SendPort = TcUtility.GetUInt16(packet, ref offset);

            /// DNS name
            byte dnsLength = TcUtility.GetByte(packet, ref offset, 0);

            // A non-empty DNS name read from just after its length byte replaces the dotted IP
            // address stored in CISIP above.
            if (dnsLength > 0)
            {
                data.CISIP = TcUtility.GetName(packet, offset, dnsLength);
            }

            _commsPathGroupData.IPData = data;

            return null;
        }

        private string DecodeCommsPathEncryptionSettingPacket(byte[] packet, SubHeader subType)
        {
            // Byte 1 holds the data length, so the encryption type, the last byte, sits at index
            // length + 1.
            int offset = 1;

            // For example, a length byte of 5 puts the encryption type at index 6.
            int index = TcUtility.GetByte(packet, ref offset, 0) + 1;

            byte encryptionType = TcUtility.GetByte(packet, index, 0);

            // Encryption data is created when absent, then updated.
            _commsPathGroupData.EncryptionData ??= new CommsPathEncryptionData() { SubType = (byte)subType };
            // The type and key change only when the type differs; switching to type 0x00 clears
            // the key.
            if (_commsPathGroupData.EncryptionData.EncryptionType != encryptionType)
            {
                _commsPathGroupData.EncryptionData.EncryptionType = encryptionType;
                //you need to update again key manually
                if (encryptionType == 0x00) _commsPathGroupData.EncryptionData.EncryptionKey = null;
            }

            return null;
        }

        private string DecodeCommsPathRequesUserAuthenticationPacket(byte[] packet, SubHeader subType)
        {
            CommsPathRequesUserAuthenticationData data = new CommsPathRequesUserAuthenticationData()
            {
                SubType = (byte)subType
            };

            int offset = 4;

            // The username is a fixed 30-byte field and the password a fixed 16-byte field, both
            // with trailing padding trimmed; the password is encrypted before it is stored.
            data.Username = TcUtility.GetName(packet, offset, 30).TrimEnd();
            offset += 30;
            data.Password = CryptoPrivate.Encrypt(TcUtility.GetName(packet, offset, 16).TrimEnd());

            _commsPathGroupData.RequesUserAuthenticationData = data;
            // Serializes every section collected for the current device, which is why this
            // sub-type is requested last in the list.
            var jsonResult = JsonSerializer.Serialize(_commsPathGroupData);
            return jsonResult;
        }

        #endregion

        /// <summary>
        /// Builds a little-endian 24-bit value, and bytes past the packet end count as zero. For
        /// example, bytes 01 02 03 give 0x030201, which is 197121.
        /// </summary>
        private int GetAccountNumber(byte[] packet, int offset)
        {
            int result = 0;

            for (int i = 0; i < 3; i++)
            {
                if (packet.Length > offset + i) result += packet[offset + i] << (8 * i);
            }

            return result;
        }

        public async Task<ErrorCode> ExecuteCommandAsync()
        {
            var result = ErrorCode.ERROR_CODE_SUCCESS;

            try
            {
                var startDevice = UidHelper.GetDeviceNumber(_msg.StartUid);
                var endDevice = UidHelper.GetDeviceNumber(_msg.EndUid);

                // The common sub-type is always requested first; the other four are added only
                // outside UltraSync mode.
                List<SubHeader> subTypetList = new() { SubHeader.COMMS_COMMON_SUB_TYPE };

                if (!_ultraSyncPath)
                {
                    subTypetList.Add(SubHeader.COMMS_PHONE_SUB_TYPE);
                    subTypetList.Add(SubHeader.COMMS_IP_SUB_TYPE);
                    subTypetList.Add(SubHeader.COMMS_ENCRYPTION_SETTING_PACKET_SUB_TYPE);
                    subTypetList.Add(SubHeader.USER_AUTHENTICATION_SUB_TYPE);
                }

                // If startDevice exceeds endDevice, no requests are sent, but the completion event
                // is still raised.
                for (int device = startDevice; device <= endDevice; device++)
                {
                    // Clears the previous device's sections so its data cannot appear in this
                    // device's JSON, and lets the encryption decoder create a fresh entry.
                    _commsPathGroupData.CommonData = null;
                    _commsPathGroupData.PhoneData = null;
                    _commsPathGroupData.IPData = null;
                    _commsPathGroupData.EncryptionData = null;
                    _commsPathGroupData.RequesUserAuthenticationData = null;

                    foreach (var subType in subTypetList)
                    {
                        // Each request is header, sub-type, device number and end device, each
                        // truncated to a byte.
                        List<byte> packetList = new()
                        {
                            (byte)_header,
                            (byte)subType,
                            (byte)device,
                            (byte)endDevice
                        };

                        await RetrieveConfigDataAsync(packetList);
                    }
                }

                await RaiseRetrievingEventAsync(EventCode.EVENT_DEVICE_RETRIEVE_COMPLETED);
            }
            catch (Exception ex)
            {
                // Any failure, whether in a request, a decode or the event, yields this code, and
                // the completion event is skipped when the failure happens before it is raised.
                result = ErrorCode.ERROR_CODE_ULTRASYNC_COMM_PATH_RETRIEVE_FAIL;
            }

            return result;
        }

        public void SetUltraSyncPath()
        {
            _ultraSyncPath = true;
        }

        protected override async Task CreateDeviceConfigAsync(byte[] packet, int subType, Device entity)
        {
            // In UltraSync mode the reply is only decoded; the base create path with its subType
            // and entity is not run.
            if (_ultraSyncPath)
            {
                DecodePacket(packet);
            }
            else
            {
                await base.CreateDeviceConfigAsync(packet, subType, entity);
            }
        }

        /// <summary>
        /// use this method to update multiple fields in db.
        /// </summary>
        protected override void UpdateExistingConfig(byte[] packet, DeviceConfig config)
        {
            // Mirrors CreateDeviceConfigAsync: in UltraSync mode the reply is decoded and the base
            // update is skipped.
            if (_ultraSyncPath)
            {
                DecodePacket(packet);
                return;
            }

            base.UpdateExistingConfig(packet, config);
        }
    }
}
