/*
 * Turns UltraSync options JSON into panel config byte frames and picks one of two encodings by
 * panel model and firmware version. EncodeConfigDataAsync calls one frame builder per frame, and
 * each builder deserializes the same JSON string again. Each builder returns either null or a
 * command byte, a length byte and a payload, and either result is added to the list. The ChPlus
 * interface builder first stores the path numbers and the radio expander location in fields. It
 * then merges the filter and test-call settings into each nonzero comms path's stored config,
 * saves it and resends that path, all before its own frame is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Core;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.PANEL, PanelTabNo.ULTRASYNC_OPTIONS)]
    class SendUltraSyncOptionsConfig : SendPanelCommonConfig
    {
        /// <summary>
        /// Width of the passcode field in bytes; it is also written as the length byte just before
        /// the passcode in both interface frames.
        /// </summary>
        const byte PASSCODE_LENGTH = 8;
        /// <summary>
        /// Maximum number of URL characters sent; longer names are cut to this length before they
        /// are encoded.
        /// </summary>
        const byte ULTRASYNC_URL_LENGTH = 64;
        /// <summary>
        /// Set from the JSON even when the Ethernet path is disabled; a nonzero value makes
        /// SendFilterAndTestCallSettings update that comms path.
        /// </summary>
        byte _ethernetPathNo;
        byte _radioPathNo;
        /// <summary>
        /// Read by UpdateFilterAndTestCallSettings to choose the radio path location: a value of 2
        /// gives location 3, and any other value gives 2.
        /// </summary>
        byte _radioExpanderLocation;
        /// <summary>
        /// True while the radio path's stored config is being merged; it selects the cellular
        /// location and slot and port 8081 instead of the Ethernet values and port 443.
        /// </summary>
        bool _updatingRadioPath;
        public SendUltraSyncOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }
        /// <summary>
        /// A UDACT panel at version 200 or later gets six entries: an interface frame, four
        /// port/URL frames for sub-types 3 to 6, and a filter/test-call frame. Every other panel
        /// gets five entries: the ChPlus interface frame, then four port/URL frames.
        /// </summary>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            IList<byte[]> configBytes = new List<byte[]>();
            if (_nodeType == PanelModel.UDACT)
            {
                if (_versionNumber >= 200)
                {
                    configBytes.Add(DecodeDiscoveryInterfaceSettings(configData));
                    for (int configSubType = 3; configSubType <= 6; configSubType++)
                    {
                        configBytes.Add(DecodeDiscoveryPortAndURL(configSubType, configData));
                    }
                    configBytes.Add(DecodeDiscoveryUltraSyncFilterAndTestCallSettings(configData));
                    return Task.FromResult(configBytes);
                }
            }

            // This call also saves and resends the comms-path configs before any port/URL frame is
            // built.
            configBytes.Add(DecodeChplusInterfaceSettings(configData));
            for (int configSubType = 3; configSubType <= 6; configSubType++)
            {
                configBytes.Add(DecodeChPlusPortAndURL(configSubType, configData));
            }

            return Task.FromResult(configBytes);
        }

        /// <summary>
        /// Payload: sub-type 2, the interface bitmap, three zero bytes, the passcode length, the
        /// decrypted passcode passed to TcUtility.AddString with PASSCODE_LENGTH, then the remote
        /// options and the preferred and alternate slots. The length byte is taken from the list
        /// count, so it follows any change to the payload. Returns null if the JSON or its
        /// interface settings are missing.
        /// </summary>
        byte[] DecodeDiscoveryInterfaceSettings(string configData)
        {
            var uta = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData);
            if (uta == null)
            {
                return null;
            }

            var interfaceSettingsData = uta.InterfaceSettingsData;
            if (interfaceSettingsData == null)
            {
                return null;
            }
            byte interfaceBitMap = interfaceSettingsData.Options;
            List<byte> configFrame = new List<byte> { 2, interfaceBitMap, 0, 0, 0, PASSCODE_LENGTH };
            string passcode = CryptoPrivate.DecryptCypherText(interfaceSettingsData.Passcode);
            TcUtility.AddString(configFrame, passcode, PASSCODE_LENGTH);
            configFrame.Add(interfaceSettingsData.RemoteOptions);
            configFrame.Add(interfaceSettingsData.PreferredSlot);
            configFrame.Add(interfaceSettingsData.AlternateSlot);
            List<byte> configBytes = new() { 0x38, (byte)configFrame.Count };
            configBytes.AddRange(configFrame);
            return configBytes.ToArray();
        }

        byte[] DecodeChplusInterfaceSettings(string configData)
        {
            var uta = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData);
            if (uta == null)
            {
                return null;
            }

            var interfaceSettingsData = uta.InterfaceSettingsData;
            if (interfaceSettingsData == null)
            {
                return null;
            }
            // The payload starts with 0x05, 0x07 and sub-type 2, the same prefix that the ChPlus
            // port/URL frames use.
            List<byte> configFrame = new List<byte> { 0x05, 0x07, 0x02 };
            byte interfaceBitMap = interfaceSettingsData.Options;
            configFrame.Add(interfaceBitMap);
            _ethernetPathNo = interfaceSettingsData.EthernetCommPath;
            // A disabled path is encoded as 0, but the field keeps the configured number. For
            // example, a disabled Ethernet path 3 writes byte 0 and leaves _ethernetPathNo at 3.
            configFrame.Add((interfaceSettingsData.EthernetPathEnabled == true) ? _ethernetPathNo : (byte)0);
            _radioPathNo = interfaceSettingsData.RadioCommPath;
            configFrame.Add((interfaceSettingsData.RadioPathEnabled == true) ? _radioPathNo : (byte)0);
            _radioExpanderLocation = interfaceSettingsData.RadioExpanderLocation;
            configFrame.Add(_radioExpanderLocation);
            configFrame.Add(PASSCODE_LENGTH);
            string passcode = CryptoPrivate.DecryptCypherText(interfaceSettingsData.Passcode);
            TcUtility.AddString(configFrame, passcode, PASSCODE_LENGTH);
            configFrame.Add(interfaceSettingsData.RemoteOptions);
            List<byte> configBytes = new() {  0x37, (byte)configFrame.Count };
            configBytes.AddRange(configFrame);
            // Runs after the three fields above are set, because the merge reads them. It finishes
            // its database writes and resends before this frame is returned.
            SendFilterAndTestCallSettings(configData);
            return configBytes.ToArray();
        }

        /// <summary>
        /// Shared payload for both port/URL encodings: a 16-bit port, a URL length byte, then the
        /// URL. Sub-types outside 3 to 6 give null. Sub-type 3 reads element 0 and sub-type 6 reads
        /// element 3, and ElementAt throws if the list is shorter. If the JSON or its list is
        /// missing, a default entry is encoded.
        /// </summary>
        List<byte>? BuildPortAndURLData(int configSubType, string configData)
        {
            if (configSubType < 3 || configSubType > 6)
            {
                return null;
            }
            int idx = configSubType - 3;
            UltraSyncPortAndUrlData dt = new();
            var uta = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData);
            if (uta != null && uta.PortAndUrlData is { } portAndUrlData)
            {
                dt = portAndUrlData.ElementAt(idx);
                if (dt == null)
                {
                    return null;
                }

            }

            List<byte> configFrame = new();
            TcUtility.AddUInt16(configFrame, dt.PortNumber);
            string urlName = dt.UrlName ?? "";
            int dataLen = urlName.Length;
            if (dataLen > ULTRASYNC_URL_LENGTH)
            {
                urlName = urlName.Substring(0, ULTRASYNC_URL_LENGTH);
                dataLen = ULTRASYNC_URL_LENGTH;
            }

            // Worked example: an empty URL writes one zero byte and no text. "abc" writes length
            // byte 4 and passes 4 to AddString. A 70-character URL is cut to 64 characters and
            // writes length byte 65.
            if (dataLen == 0)
            {
                configFrame.Add((byte)dataLen);
            }
            else
            {
                configFrame.Add((byte)(dataLen + 1));
                TcUtility.AddString(configFrame, urlName, dataLen + 1);
            }
            return configFrame;
        }

        /// <summary>
        /// Wraps the payload as 0x38, count, sub-type, payload; the count covers the sub-type byte
        /// plus the payload.
        /// </summary>
        byte[]? DecodeDiscoveryPortAndURL(int configSubType, string configData)
        {
            var configFrame = BuildPortAndURLData(configSubType, configData);
            if (configFrame != null)
            {
                List<byte> configItem = new List<byte> { (byte)configSubType };
                configItem.AddRange(configFrame);
                List<byte> configBytes = new() { 0x38, (byte)configItem.Count };
                configBytes.AddRange(configItem);
                return configBytes.ToArray();

            }

            return null;
        }

        /// <summary>
        /// Wraps the payload as 0x37, count, 0x05, 0x07, sub-type, payload, so the count is three
        /// more than the payload length.
        /// </summary>
        byte[]? DecodeChPlusPortAndURL(int configSubType, string configData)
        {
            var configFrame = BuildPortAndURLData(configSubType, configData);
            if (configFrame != null)
            {
                List<byte> configItem = new List<byte> { 0x05, 0x07, (byte)configSubType };
                configItem.AddRange(configFrame);
                List<byte> configBytes = new() { 0x37, (byte)configItem.Count };
                configBytes.AddRange(configItem);
                return configBytes.ToArray();
            }

            return null;

        }

        /// <summary>
        /// The Ethernet path is updated first, then the radio path with the radio flag set. Each
        /// update blocks until its save and resend complete, and the return value is always null.
        /// </summary>
        byte[]? SendFilterAndTestCallSettings(string configData)
        {
            if (_ethernetPathNo > (byte)0)
            {
                SendFilterAndTestCallSettings(configData, _ethernetPathNo);
            }

            if (_radioPathNo > (byte)0)
            {
                SendFilterAndTestCallSettings(configData, _radioPathNo, true);
            }
            return null;
        }

        /// <summary>
        /// Merges the filter and test-call settings into the stored JSON of the comms path, saves
        /// it, then resends that path's config before returning; an exception reaches the caller.
        /// </summary>
        void SendFilterAndTestCallSettings(string configData, int pathNo, bool isRadioPath = false)
        {
            // Returns without storing or sending anything if the JSON deserializes to null, or if
            // no undeleted device with this UID has a non-null config.
            var uta = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData);
            if (uta == null)
            {
                return;
            }

            CommsPathCommonData filterAndTestCallData = uta.FilterAndTestCallData;
            // The comms-path UID combines this controller's id with the path number, so each path
            // number maps to its own device record.
            var deviceUid = ServiceCommon.Helpers.UidHelper.BuildDeviceUid(ServiceCommon.DeviceType.COMMS_PATH, _controllerId, pathNo);
            var configInstance = (from x in _dbContext.Devices
                                  join cfg in _dbContext.DeviceConfigs on x.Id equals cfg.DeviceId
                                  where x.DeviceUid == deviceUid && !x.IsDeleted
                                  select new { cfg.ConfigData })?.FirstOrDefault();
            if (configInstance != null)
            {
                var configData1 = configInstance.ConfigData;
                if (configData1 != null)
                {
                    CommsPathGroupData? commsPathGroupData = JsonSerializer.Deserialize<CommsPathGroupData>(configData1);

                    if (commsPathGroupData != null)
                    {
                        // Do not DO OVER-WRITE.
                        // Please do it manually to the object.
                        CommsPathCommonData oldCommonData = commsPathGroupData.CommonData;
                        // Must be set before the merge, because UpdateFilterAndTestCallSettings
                        // reads this field rather than a parameter.
                        _updatingRadioPath = isRadioPath;
                        UpdateFilterAndTestCallSettings(commsPathGroupData, filterAndTestCallData);
                        // Reassigns the CommonData reference that was read before the merge; any
                        // field changes made in place on that object stay in it.
                        commsPathGroupData.CommonData = oldCommonData;

                        var entity = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && !item.IsDeleted);
                        if (entity != null)
                        {
                            var deviceConfig = _dbContext.DeviceConfigs.FirstOrDefault(item => item.DeviceId == entity.Id);
                            if (deviceConfig != null)
                            {
                                // Serialized after the merge; if the result is null or empty, both
                                // the save and the resend are skipped.
                                deviceConfig.ConfigData = JsonSerializer.Serialize(commsPathGroupData);
                                if (!String.IsNullOrEmpty(deviceConfig.ConfigData))
                                {
                                    _dbContext.DeviceConfigs.Update(deviceConfig);
                                    _dbContext.SaveChanges();
                                    SendCommsPathConfig handler = new(_commsConnection);
                                    // Blocks on both async calls: first a RequestWrite message
                                    // carrying this path's UID, then DoCommandAsync(true) to send
                                    // it.
                                    handler.SetParameterAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.RequestWrite, DeviceUid = deviceUid }).GetAwaiter().GetResult();
                                    handler.DoCommandAsync(true).GetAwaiter().GetResult();


                                }
                            }
                        }
                    }
                }
            }
        }

        void UpdateFilterAndTestCallSettings(CommsPathGroupData? commsPathGroupData, CommsPathCommonData filterAndTestCallData)
        {
            if (filterAndTestCallData != null && commsPathGroupData != null)
            {
                var commonData = commsPathGroupData.CommonData;
                var ipData = commsPathGroupData.IPData;
                var authData = commsPathGroupData.RequesUserAuthenticationData;

                // When the stored group has no common data, the local variable takes the incoming
                // settings and the field copy below is skipped.
                if (commonData == null)
                {
                    commonData = filterAndTestCallData;
                }
                else
                {
                    commonData.FilterArea = filterAndTestCallData.FilterArea;
                    commonData.FilterAreaGroup = filterAndTestCallData.FilterAreaGroup;
                    commonData.Timezone = filterAndTestCallData.Timezone;
                    commonData.MultibreakAlarmTimeout = filterAndTestCallData.MultibreakAlarmTimeout;
                    commonData.FilterFlags = filterAndTestCallData.FilterFlags;
                    commonData.ReportingFlags = filterAndTestCallData.ReportingFlags;
                    commonData.TestOption = filterAndTestCallData.TestOption;
                    commonData.TestCallHour = filterAndTestCallData.TestCallHour;
                    commonData.TestCallMinute = filterAndTestCallData.TestCallMinute;
                    commonData.TestDayOfWeek = filterAndTestCallData.TestDayOfWeek;
                    #region eCall
                    commonData.SecPassword = "0000000000";
                    if (authData == null)
                    {
                        authData = new CommsPathRequesUserAuthenticationData();
                    }

                    authData.Username = "";
                    authData.Password = "";
                    // Cellular settings apply only when the path being updated is the radio path.
                    if (_updatingRadioPath)
                    {
                        // Worked example: expander location 2 gives location 3; 0, 1 or any other
                        // value gives location 2.
                        byte slot = 2;
                        if (_radioExpanderLocation == 2)
                        {
                            slot = 3;
                        }
                        commonData.Location = slot;

                        commonData.Slot = (byte)UltraSyncPreferredCommMode.CELL;
                    }
                    else
                    {
                        commonData.SecPassword = "0000000000";
                        commonData.Location = (byte)UltraSyncDagsPath.LOCAL_BASE;
                        commonData.Slot = (byte)UltraSyncPreferredCommMode.ETHERNET;
                    }
                    #endregion

                }

                if (ipData == null)
                {
                    ipData = new CommsPathIPData();
                }
                ipData.CISIP = "0.0.0.0";
                if (_updatingRadioPath)
                {
                    ipData.ListenPort = 8081;
                    ipData.SendPort = 8081;
                }
                else
                {
                    ipData.ListenPort = 443;
                    ipData.SendPort = 443;
                }

            }
        }

        /// <summary>
        /// Frame layout: 0x38, count, sub-type 8, two area bytes, timezone, multibreak timeout, two
        /// flag bytes, test option, hour, minute and day of week. That is ten payload bytes plus
        /// the sub-type, so the count is 11. Returns null if the JSON or its filter data is
        /// missing.
        /// </summary>
        byte[]? DecodeDiscoveryUltraSyncFilterAndTestCallSettings(string configData)
        {
            var uta = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData);
            if (uta == null)
            {
                return null;
            }

            DiscoveryUltraSyncFilterAndTestCallData? fata = uta.UltraSyncFilterAndTestCallData;
            if (fata == null)
            {
                return null;
            }

            var configFrame = new List<byte>();
            // Area and group are written as a pair in which only one is nonzero: area 5 encodes as
            // 05 00, and area 0 with group 3 encodes as 00 03.
            if (fata.FilterArea > 0)
            {
                configFrame.Add(fata.FilterArea);
                configFrame.Add(0x00);//fata.FilterArea = area:group = 28:00 or 00:27
            }
            else
            {
                configFrame.Add(0x00);
                configFrame.Add(fata.FilterAreaGroup);
            }
            configFrame.Add(fata.Timezone);
            configFrame.Add(fata.MultibreakAlarmTimeout);
            //filter formatting
            configFrame.Add(fata.FormatAndFilterFlags);
            byte reportingFlags = fata.FormatAndFilterFlags2;
            configFrame.Add(reportingFlags);
            //test call option
            configFrame.Add(fata.TestOption);
            configFrame.Add(fata.TestCallHour);
            configFrame.Add(fata.TestCallMinute);
            configFrame.Add(fata.TestDayOfWeek);
            if (configFrame != null)
            {
                List<byte> configItem = new List<byte> { 0x08 };
                configItem.AddRange(configFrame);
                List<byte> configBytes = new() { 0x38, (byte)configItem.Count };
                configBytes.AddRange(configItem);
                return configBytes.ToArray();
            }

            return null;
        }
    }
}
