/*
 * Builds the configuration messages for one panel comms path and decides whether to send them or
 * delete the path's configuration. EncodeConfigDataAsync reads the path's JSON settings and builds
 * one message for each settings group present. Each Pack method frames its body as a 0x40 byte, a
 * body length byte and the body, which starts with the group's sub type and the path number from
 * the device UID. DoCommandAsync handles writes and deletes. For a plain write it first checks the
 * panel's stored options and refuses a path named there as the Ethernet or radio comm path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// SendConfigFactory finds this class through its Config attribute and maps PanelCommsPath
    /// devices to it.
    /// </summary>
    [Config(DeviceType.PanelCommsPath)]
    class SendCommsPathConfig: SendBaseConfig
    {
        public SendCommsPathConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Messages come out in a fixed order: common, phone, IP, encryption, then user
        /// authentication, each only when its JSON section is non-null. Nothing is awaited, so the
        /// list is returned in an already completed task. For example, JSON holding only CommonData
        /// and PhoneData yields two messages.
        /// </summary>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            // Path number of the target path, compared below with the path the current connection
            // runs over.
            int commsPathNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            CommsPathGroupData option = null;
            option = JsonSerializer.Deserialize<CommsPathGroupData>(configData);
            IList<byte[]> list = new List<byte[]>();
            if (option.CommonData != null)
            {
                list.Add(PackCommsPathCommonData(option.CommonData));
            }

            if (option.PhoneData != null)
            {
                list.Add(PackPhoneData(option.PhoneData));
            }

            // IP settings are left out when the connection in use reports the same path number as
            // the target path. With path 2 in use, a write to path 2 carries no IP data, while a
            // write to path 3 does.
            if (option.IPData != null && _commsConnection.GetConnectionInfo().PathNumber != commsPathNumber)
            {
                list.Add(PackIPData(option.IPData));
            }

            // Same rule as for IP data: encryption settings are left out for the path the
            // connection is using.
            if (option.EncryptionData != null && _commsConnection.GetConnectionInfo().PathNumber != commsPathNumber)
            {
                list.Add(PackEncryptionData(option.EncryptionData));
            }

            if (option.RequesUserAuthenticationData != null)
            {
                list.Add(PackRequesUserAuthenticationData(option.RequesUserAuthenticationData));
            }

            return Task.FromResult(list);
        }

        /// <summary>
        /// The body has no field tags, so inserting or moving a field shifts every later byte.
        /// </summary>
        private byte[] PackCommsPathCommonData(CommsPathCommonData commonData)
        {
            var buffer = new List<byte>(32);
            buffer.Add(commonData.SubType);
            int devNum = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            buffer.Add((byte)devNum);
            buffer.Add(commonData.Priority);                             /* priority */
            buffer.Add(commonData.Location);                             /* location */
            buffer.Add(commonData.Slot);                                 /* slot */
            // The enable byte comes from _deviceEnabled rather than from the JSON; a null value is
            // sent as 0.
            buffer.Add((byte)(_deviceEnabled ?? false ? 1 : 0));         /* pathEnable */
            buffer.Add(commonData.BackupForPath);                        /* backupForPath */
            buffer.Add(commonData.ReportFormat);                         /* reportFormat */
            buffer.Add(commonData.SubFormat);                            /* subFormat */
            buffer.Add(commonData.FormatFlags);                          /* formatFlags, e.g. packech */
            buffer.Add(commonData.FilterFlags);                          /* filter flags */
            buffer.Add(commonData.ReportingFlags);                       /* reporting flags */
            // Area and area group are mutually exclusive here. FilterArea 5 sends 5 then 0, while
            // FilterArea 0 with FilterAreaGroup 2 sends 0 then 2.
            if (commonData.FilterArea > 0)
            {
                buffer.Add(commonData.FilterArea);                       /* filter area */
                buffer.Add(0);                                           /* filter area group */
            }
            else
            {
                buffer.Add(0);                                           /* filter area */
                buffer.Add(commonData.FilterAreaGroup);                  /* filter area group */
            }
            buffer.Add(commonData.Timezone);                             /* timezone */
            TcUtility.AddUInt16(buffer, commonData.StationNumber);       /* stationNum */
            TcUtility.AddProtocolNum(buffer, (ulong)commonData.AccountNumber, 3);  /* accountNum */
            buffer.Add(commonData.MessageRetries);                       /* messageRetries */
            buffer.Add(commonData.WaitTimeBetweenConnections);           /* waitTimeBetweenConnections */
            TcUtility.AddUInt16(buffer, commonData.MessagAckTimeout);    /* messageAckTimeout */
            // The secure password is stored as cipher text and is decrypted here before BCD
            // packing, with 10 passed as the size.
            var password = CryptoPrivate.DecryptCypherText(commonData.SecPassword);
            var accountNum = TcUtility.ConvertStrToBCD(password, 10, true);
            buffer.AddRange(accountNum);                                 /* secure password */
            buffer.Add(commonData.PasswordAttempts);                     /* secPasswordAttempts, 3 minimum */
            buffer.Add(commonData.TestOption);                           /* testOption */
            buffer.Add(commonData.TestCallHour);                         /* testCallHour */
            buffer.Add(commonData.TestCallMinute);                       /* testCallMinute */
            TcUtility.AddUInt16(buffer, commonData.HeartbeatTimeout);    /* heartbeatTimeout: seconds */
            // The path id is the device name, not a JSON field, with 16 passed as the length.
            TcUtility.AddStringWithFilter(buffer, GetDeviceName(), 16);  /* pathId */
            buffer.Add(commonData.TestDayOfWeek);                        /* testDayOfWeek */
            buffer.Add(commonData.MultibreakAlarmTimeout);               /* multiAlarmTimeout */
            buffer.Add(commonData.ConnectionTimeout);                    /* connection timeout */
            buffer.Add(commonData.ConnectionRetries);                    /* connection retries */
            buffer.Add(commonData.ExtraFlags);                           /* extra flags */

            // Framing used by every Pack method: 0x40, the body length as one byte, then the body.
            // A 60-byte body gives 0x40, 60 and the 60 bytes.
            List<byte> payload = new List<byte>(34) { 0x40, (byte)buffer.Count };
            payload.AddRange(buffer);
            return payload.ToArray();
        }

        private byte[] PackPhoneData(CommsPathPhoneData phoneData)
        {
            List<byte> buffer = new List<byte>(32) { phoneData.SubType };
            int devNum = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            buffer.Add((byte)devNum);
            buffer.Add(phoneData.ModemFlags);                                                 /* modem flags */
            buffer.Add(phoneData.NoOfRings);                                                  /* no. of rings */
            buffer.Add(phoneData.NoOfCalls);                                                  /* no. of calls */

            AddPhoneBCD(buffer, phoneData.PABX);                                              /* pabx (10) + length */
            AddPhoneBCD(buffer, phoneData.Phone1);                                            /* phone1 */
            AddPhoneBCD(buffer, phoneData.Phone2);                                            /* phone2 */

            // The two default counter fields are always sent blank: the BCD form of an empty
            // string followed by length 0.
            AddPhoneBCD(buffer, "");                                                          /* defaultCounter1 */
            AddPhoneBCD(buffer, "");                                                          /* defaultCounter2 */
            buffer.Add(phoneData.RedialCount);                                                /* redialCount */
            List<byte> payload = new List<byte>(34) { 0x40, (byte)buffer.Count };
            payload.AddRange(buffer);
            return payload.ToArray();
        }

        /// <summary>
        /// Appends the BCD conversion of the string, then one byte holding the string's character
        /// count, or 0 for null. For example, "5551234" ends with a length byte of 7.
        /// </summary>
        private void AddPhoneBCD(List<byte> payload, string phoneBCD)
        {
            List<byte> phone = TcUtility.ConvertStrToBCD(phoneBCD, 10, true);
            payload.AddRange(phone);                                                            /* phone info */
            if (phoneBCD != null)
            {
                payload.Add((byte)phoneBCD.Length);
            }
            else
            {
                payload.Add(0);
            }
        }

        private byte[] PackIPData(CommsPathIPData ipData)
        {
            List<byte> buffer = new List<byte>(32) { ipData.SubType };
            int devNum = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            buffer.Add((byte)devNum);
            buffer.Add(ipData.IPFlags);                                               /* ip flags */
            TcUtility.AddUInt16(buffer, ipData.ListenPort);                           /* listen port */
            TcUtility.AddIPAddress(buffer, ipData.CISIP);                             /* cis ip: localhost=127.0.0.1 */
            TcUtility.AddUInt16(buffer, ipData.SendPort);                             /* send port */
            if (System.Text.RegularExpressions.Regex.IsMatch(ipData.CISIP, @"[a-zA-Z]+"))
            {
                buffer.Add((byte)ipData.CISIP.Length);
                TcUtility.AddString(buffer, ipData.CISIP, ipData.CISIP.Length);
            }
            else
            {
                buffer.Add(0);
            }

            List<byte> payload = new List<byte>(34) { 0x40, (byte)buffer.Count };
            payload.AddRange(buffer);
            return payload.ToArray();
        }

        protected byte[] PackEncryptionData(CommsPathEncryptionData encryptionData)
        {
            List<byte> buffer = new List<byte>(32) { encryptionData.SubType };
            int devNum = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            buffer.Add((byte)devNum);
            // Type 3 gets a 32-byte key field; every other type, including 0, gets 16.
            TcUtility.AddString(buffer, encryptionData.EncryptionKey, encryptionData.EncryptionType == 3 ? 32 : 16);                     /* encryption Key */
            buffer.Add(encryptionData.EncryptionType);                    /* encrption type: CJ_AES_256  = 3,CJ_AES_128  = 2, CJ_CEA273_2  = 1, CJ_NONE  = 0 */
            List<byte> payload = new List<byte>(34) { 0x40, (byte)buffer.Count };
            payload.AddRange(buffer);
            return payload.ToArray();
        }

        /// <summary>
        /// Body: sub type, path number, username at 30 bytes, then the decrypted password at 16
        /// bytes.
        /// </summary>
        byte[] PackRequesUserAuthenticationData(CommsPathRequesUserAuthenticationData requesUserAuthenticationData)
        {
            List<byte> buffer = new List<byte>(32) { requesUserAuthenticationData.SubType };
            int devNum = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            buffer.Add((byte)devNum);
            TcUtility.AddString(buffer, requesUserAuthenticationData.Username, 30);                     /* Username */
            var password = CryptoPrivate.DecryptCypherText(requesUserAuthenticationData.Password);
            TcUtility.AddString(buffer, password, 16);                  /* Password */
            List<byte> payload = new List<byte>(34) { 0x40, (byte)buffer.Count };
            payload.AddRange(buffer);
            return payload.ToArray();
        }

        /// <summary>
        /// Runs DoCommandAsync with fromUltraSyncOptions false, so the comm path check applies.
        /// </summary>
        override public async Task<ErrorCode> ExecuteCommandAsync()
        {
            return await DoCommandAsync();
        }

        /// <summary>
        /// With fromUltraSyncOptions true, the stored options lookup is skipped and the write is
        /// sent at once. Any command other than RequestWrite deletes the path's configuration
        /// instead.
        /// </summary>
        public async Task<ErrorCode> DoCommandAsync(bool fromUltraSyncOptions = false)
        {
            ErrorCode result = ErrorCode.Good;
            if (_msg.ConfigCommand == ConfigCommand.RequestWrite)
            {
                if (fromUltraSyncOptions)
                    result = await SendDeviceConfigAsync(_msg.DeviceUid);
                else
                {
                    int cts = UidHelper.GetDeviceNumber(_msg.DeviceUid);

                    int panelId = UidHelper.GetControllerId(_msg.DeviceUid);
                    // Reads the panel's stored record with SubType 157, whose JSON holds the
                    // Ethernet and radio comm path numbers.
                    var query = _dbContext.DeviceConfigs.Where(x => x.SubType == 157 && x.DeviceId == panelId)
                           .Select(x => new
                           {
                               x.ConfigData,
                           });

                    if (query.FirstOrDefault() != null)
                    {
                        var configData = query.FirstOrDefault().ConfigData;
                        if (!string.IsNullOrEmpty(configData))
                        {
                            UltraSyncOptionsData option = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData);
                            if (option != null)
                            {
                                byte cmsPathProssess1 = option.InterfaceSettingsData.EthernetCommPath;
                                byte cmsPathProssess2 = option.InterfaceSettingsData.RadioCommPath;
                                // Example: with EthernetCommPath 2 and RadioCommPath 3, a write to
                                // path 4 is sent, while a write to path 2 or 3 returns
                                // TCErrorInvalidMsgData and nothing is sent.
                                if (cts != cmsPathProssess1 && cts != cmsPathProssess2)
                                {
                                    result = await SendDeviceConfigAsync(_msg.DeviceUid);
                                }
                                else
                                    result = ErrorCode.TCErrorInvalidMsgData;

                                return result;
                            }
                        }

                    }

                    // Reached when no record exists, its data is empty, or it deserializes to
                    // null; the write then goes ahead unchecked.
                    result = await SendDeviceConfigAsync(_msg.DeviceUid);
                }
            }
            else
            {
                result = await SendDeleteConfig(_msg.DeviceUid);
            }
            return result;
        }
    }
}
