/*
 * Turns a JSON comms-path configuration into binary records and sends it to a device, or sends a
 * delete instead. EncodeConfigDataAsync deserializes the JSON and calls one Pack method for each
 * section present. Each Pack method writes the section's SubType and the device number taken from
 * _msg.DeviceUid, then its own fields, then prefixes the byte 64 and the payload length.
 * DoCommandAsync decides whether to send at all, refusing a device whose number the stored
 * UltraSync options name as the ethernet or radio comm path. The inherited _msg, _commsConnection,
 * _dbContext and _deviceEnabled are read here but never set.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Entities;
using quadavan.ServiceCommon.Shared;
using quadavan.Entities;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using System.Linq;
using quadavan.ServiceCore.Shared;
using System.Text.RegularExpressions;
using System;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// The attribute ties this handler to DeviceType.CommsPath; SendConfigFactory finds it by
    /// reflection and uses it to pick this class.
    /// </summary>
    [Config(DeviceType.CommsPath)]
    internal class SendCommsPathConfig : SendBaseConfig
    {
        public SendCommsPathConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Builds zero to five records in a fixed order: common, phone, IP, encryption, user
        /// authentication. A section that is null in the JSON is left out, so the returned list can
        /// be empty.
        /// </summary>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            // The device number from the UID, compared below with the path number of the
            // connection in use.
            var accountId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            var commsPathGroupData = JsonSerializer.Deserialize<CommsPathGroupData>(configData);

            IList<byte[]> bytes = new List<byte[]>();
            if (commsPathGroupData.CommonData != null)
                bytes.Add(PackCommsPathCommonData(commsPathGroupData.CommonData));

            if (commsPathGroupData.PhoneData != null)
                bytes.Add(PackPhoneData(commsPathGroupData.PhoneData));

            // IP and encryption records are left out when the live connection reports the same
            // path number as this device, so device number 2 reached over path 2 gets neither
            // record.
            if (commsPathGroupData.IPData != null && _commsConnection.GetConnectionInfo().PathNumber != accountId)
                bytes.Add(PackIPData(commsPathGroupData.IPData));

            if (commsPathGroupData.EncryptionData != null && _commsConnection.GetConnectionInfo().PathNumber != accountId)
                bytes.Add(PackEncryptionData(commsPathGroupData.EncryptionData));

            if (commsPathGroupData.RequesUserAuthenticationData != null)
                bytes.Add(PackRequesUserAuthenticationData(commsPathGroupData.RequesUserAuthenticationData));

            return Task.FromResult(bytes);
        }

        /// <summary>
        /// Field order here is the record layout: moving or inserting a field shifts the offset of
        /// every later byte.
        /// </summary>
        private byte[] PackCommsPathCommonData(CommsPathCommonData commonData)
        {
            var result = new List<byte>();
            result.Add(commonData.SubType);

            int accountId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            // The cast keeps only the low eight bits of the device number, so 300 is written as
            // 44.
            result.Add((byte)accountId);
            result.Add(commonData.Priority);
            result.Add(commonData.Location);
            result.Add(commonData.Slot);
            // The enabled byte comes from inherited _deviceEnabled, not from the JSON: 1 only when
            // it is true, otherwise 0.
            result.Add((byte)(_deviceEnabled == true ? 1 : 0));
            result.Add(commonData.BackupForPath);
            result.Add(commonData.ReportFormat);
            result.Add(commonData.SubFormat);

            result.Add(commonData.FormatFlags);
            result.Add(commonData.FilterFlags);
            result.Add(commonData.ReportingFlags);

            // Area and group share these two slots and only one is kept. FilterArea 5 writes 5
            // then 0 and ignores the group; FilterArea 0 writes 0 then FilterAreaGroup.
            if (commonData.FilterArea > 0)
            {
                result.Add(commonData.FilterArea);
                result.Add(0); // filter group
            }
            else
            {
                result.Add(0); // filter area
                result.Add(commonData.FilterAreaGroup);
            }
            result.Add(commonData.Timezone);

            result.AddUInt16(commonData.StationNumber);

            result.AddProtocolNum((uint)commonData.AccountNumber, 3);

            result.Add(commonData.MessageRetries);
            result.Add(commonData.WaitTimeBetweenConnections);

            result.AddUInt16(commonData.MessagAckTimeout);

            // The stored password is cipher text. It is decrypted here and written as BCD through
            // ConvertStrToBCD with 10 and true, the same call AddPhoneBCD makes.
            var pw = CryptoPrivate.DecryptCypherText(commonData.SecPassword);
            result.AddRange(TcUtility.ConvertStrToBCD(pw, 10, true));

            result.Add(commonData.PasswordAttempts);
            result.Add(commonData.TestOption);
            result.Add(commonData.TestCallHour);
            result.Add(commonData.TestCallMinute);
            result.AddUInt16(commonData.HeartbeatTimeout);
            // The name comes from GetDeviceName, not from the JSON, and takes 16 bytes through
            // AddStringWithFilter.
            result.AddStringWithFilter(GetDeviceName(), 16);
            result.Add(commonData.TestDayOfWeek);
            result.Add(commonData.MultibreakAlarmTimeout);
            result.Add(commonData.ConnectionTimeout);
            result.Add(commonData.ConnectionRetries);
            result.Add(commonData.ExtraFlags);

            // The header is the fixed byte 64 followed by the payload length. That length counts
            // from SubType onward and excludes these two bytes, and it is cast to a byte. Every
            // Pack method builds the same header.
            byte[] header = new byte[] { 64, (byte)result.Count };
            var bytes = new List<byte>(header);
            bytes.AddRange(result);
            return bytes.ToArray();
        }

        /// <summary>
        /// The phone record has five number slots, each written by AddPhoneBCD as BCD plus a length
        /// byte. The last two slots are always filled from empty strings.
        /// </summary>
        private byte[] PackPhoneData(CommsPathPhoneData phoneData)
        {
            var result = new List<byte>();
            result.Add(phoneData.SubType);

            int accountId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            result.Add((byte)accountId);
            result.Add(phoneData.ModemFlags);
            result.Add(phoneData.NoOfRings);
            result.Add(phoneData.NoOfCalls);
            AddPhoneBCD(result, phoneData.PABX);
            AddPhoneBCD(result, phoneData.Phone1);
            AddPhoneBCD(result, phoneData.Phone2);
            AddPhoneBCD(result, "");
            AddPhoneBCD(result, "");
            result.Add(phoneData.RedialCount);

            byte[] header = new byte[] { 64, (byte)result.Count };
            var bytes = new List<byte>(header);
            bytes.AddRange(result);
            return bytes.ToArray();
        }

        /// <summary>
        /// The IP record holds flags, listen port, CISIP as an address and send port. A
        /// length-prefixed copy of CISIP follows only when CISIP contains letters.
        /// </summary>
        private byte[] PackIPData(CommsPathIPData ipData)
        {
            var result = new List<byte>();
            result.Add(ipData.SubType);

            int accountId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            result.Add((byte)accountId);
            result.Add(ipData.IPFlags);
            result.AddUInt16(ipData.ListenPort);
            result.AddIPAddress(ipData.CISIP);
            result.AddUInt16(ipData.SendPort);
            // Any ASCII letter treats CISIP as a name. A 3-character name adds 3 and then its 3
            // characters, while a purely numeric dotted value adds a single 0.
            if (Regex.IsMatch(ipData.CISIP, @"[a-zA-Z]+"))
            {
                result.Add((byte)ipData.CISIP.Length);
                result.AddString(ipData.CISIP, ipData.CISIP.Length);
            }
            else
                result.Add((byte)0);

            byte[] header = new byte[] { 64, (byte)result.Count };
            var bytes = new List<byte>(header);
            bytes.AddRange(result);
            return bytes.ToArray();
        }

        /// <summary>
        /// The key width depends on EncryptionType: type 3 writes 32 bytes through AddString, and
        /// any other type writes 16. The type byte comes after the key.
        /// </summary>
        protected byte[] PackEncryptionData(CommsPathEncryptionData encryptionData)
        {
            var result = new List<byte>();
            result.Add(encryptionData.SubType);

            int accountId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            result.Add((byte)accountId);
            result.AddString(encryptionData.EncryptionKey, encryptionData.EncryptionType == 3 ? 32 : 16);
            result.Add(encryptionData.EncryptionType);

            byte[] header = new byte[] { 64, (byte)result.Count };
            var bytes = new List<byte>(header);
            bytes.AddRange(result);
            return bytes.ToArray();
        }

        /// <summary>
        /// Username takes 30 bytes. The stored password is decrypted and written as a 16-byte
        /// string, unlike the BCD password in the common record.
        /// </summary>
        private byte[] PackRequesUserAuthenticationData(CommsPathRequesUserAuthenticationData requesUserAuthenticationData)
        {
            var result = new List<byte>();
            result.Add(requesUserAuthenticationData.SubType);

            int accountId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            result.Add((byte)accountId);
            result.AddString(requesUserAuthenticationData.Username, 30);
            var pw = CryptoPrivate.DecryptCypherText(requesUserAuthenticationData.Password);
            result.AddString(pw, 16);

            byte[] header = new byte[] { 64, (byte)result.Count };
            var bytes = new List<byte>(header);
            bytes.AddRange(result);
            return bytes.ToArray();
        }

        /// <summary>
        /// The normal entry point calls DoCommandAsync with fromUltraSyncOptions false, so the
        /// UltraSync options check applies.
        /// </summary>
        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            return await DoCommandAsync();
        }

        /// <summary>
        /// SendConfig sends the device configuration, and any other ConfigCommand sends a delete.
        /// Passing fromUltraSyncOptions true skips the check against the stored UltraSync options.
        /// </summary>
        public async Task<ErrorCode> DoCommandAsync(bool fromUltraSyncOptions = false)
        {
            ErrorCode errorCode = ErrorCode.None;
            if (_msg.ConfigCommand == ConfigCommand.SendConfig)
            {
                if (fromUltraSyncOptions == true)
                {
                    errorCode = await SendDeviceConfigAsync(_msg.DeviceUid);
                }
                else
                {
                    var accId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                    var panelId = UidHelper.GetControllerId(_msg.DeviceUid);
                    // Looks up the controller's UltraSyncOptionsData record by the panel id taken
                    // from the UID. Only ConfigData is selected, and the first match is used.
                    var ultraSyncOptionData = _dbContext.DeviceConfigs.Where(x => x.SubType == (byte)ConfigSubType.UltraSyncOptionsData && x.DeviceId == panelId).Select(x => new { ConfigData = x.ConfigData}).FirstOrDefault();
                    // With no options record at all there is no restriction, so the config is
                    // sent.
                    if (ultraSyncOptionData != null)
                    {
                        var ultraSyncOptionJson = ultraSyncOptionData.ConfigData;
                        // When the record exists but its JSON is empty or deserializes to null, no
                        // branch sends and None is returned.
                        if (!string.IsNullOrEmpty(ultraSyncOptionJson))
                        {
                            var ultraSyncOption = JsonSerializer.Deserialize<UltraSyncOptionsData>(ultraSyncOptionJson);
                            if (ultraSyncOption != null)
                            {
                                var ethernetCommPath = ultraSyncOption.InterfaceSettingsData.EthernetCommPath;
                                var radioCommPath = ultraSyncOption.InterfaceSettingsData.RadioCommPath;
                                // A device number equal to either configured comm path returns
                                // CannotAccessToCommsPath without sending; for example, 3 is
                                // refused when EthernetCommPath is 3.
                                if (accId == ethernetCommPath || accId == radioCommPath)
                                {
                                    return ErrorCode.CannotAccessToCommsPath;
                                }
                                else
                                {
                                    errorCode = await SendDeviceConfigAsync(_msg.DeviceUid);
                                }
                            }
                        }
                    }
                    else
                    {
                        errorCode = await SendDeviceConfigAsync(_msg.DeviceUid);
                    }                     
                }
            }
            else
            {
                errorCode = await SendDeleteConfig(_msg.DeviceUid);
            }

            return errorCode;
        }

        /// <summary>
        /// Appends the BCD bytes from ConvertStrToBCD with 10 and true, then one length byte
        /// holding the string's character count, or 0 for null. So "1234" adds its BCD bytes and
        /// then 4.
        /// </summary>
        private void AddPhoneBCD(List<byte> payload, string phoneBCD)
        {
            var pBCD = TcUtility.ConvertStrToBCD(phoneBCD, 10, true);
            payload.AddRange(pBCD);
            if (phoneBCD != null)
                payload.Add((byte)phoneBCD.Length);
            else
                payload.Add((byte)0);
        }
    }
}
