/*
 * Turns a JSON UltraSync options document into a list of panel programming packets, choosing one
 * of two packet layouts by panel model and firmware version. A p199Verified panel at version 200
 * or higher gets an interface-settings packet, four port/URL packets and a filter/test-call
 * packet, each framed as PROGRAM_DATA code, length byte, payload. Any other panel gets an
 * interface-settings packet and four port/URL packets, each framed as outer code 55 and length
 * around an inner fixed 5, 7 header. On that second layout, building the interface packet also
 * stores the ethernet and radio path numbers in fields. It then rewrites the stored comms path
 * device configs for those paths, saves them and sends them, all before the packet list is
 * returned. The private fields carry state between these calls, so the order in which the steps
 * run matters.
 */
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.UltraSyncOptions)]
    class SendUltraSyncOptionsConfig : SendPanelCommonConfig
    {
        /// <summary>
        /// Used both as the length byte written ahead of the passcode and as the width passed to
        /// AddString for the passcode itself.
        /// </summary>
        private const byte PASSCODE_LENGTH = 8;
        /// <summary>
        /// URL names longer than this are cut to 64 characters, so the URL length byte is never
        /// above 65.
        /// </summary>
        private const byte ULTRASYNC_URL_LENGTH = 64;
        /// <summary>
        /// Set only by DecodeChplusInterfaceSettings; 0 means no ethernet path, and
        /// SendFilterAndTestCallSettings then skips it.
        /// </summary>
        private byte _ethernetPathNo;
        private byte _radioPathNo;
        /// <summary>
        /// Read by UpdateFilterAndTestCallSettings to pick the location written for a radio path.
        /// </summary>
        private byte _radioExpanderLocation;
        /// <summary>
        /// Set before each call to UpdateFilterAndTestCallSettings, which reads this field rather
        /// than a parameter to pick location, slot and ports.
        /// </summary>
        private bool _isRadioPathUpdate;

        public SendUltraSyncOptionsConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        { }

        /// <summary>
        /// Each decode step returns null when its JSON section is missing, and that null is added
        /// to the list as is. The discovery branch therefore always yields 6 entries and the other
        /// branch 5. Nothing is awaited; the list is returned as a completed task.
        /// </summary>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            IList<byte[]> configDataArray = new List<byte[]>();

            // Both conditions must hold; a p199Verified panel at version 199, or another model at
            // version 250, takes the else branch.
            if (_nodeType == PanelModel.p199Verified && _versionNumber >= 200)
            {
                configDataArray.Add(DecodeDiscoveryInterfaceSettings(configData));

                // Subtypes 3 to 6 select PortAndUrlData entries 0 to 3 inside BuildPortAndURLData.
                for (int configSubType = 3; configSubType <= 6; configSubType++)
                {
                    configDataArray.Add(DecodeDiscoveryPortAndURL(configSubType, configData));
                }

                configDataArray.Add(DecodeDiscoveryUltraSyncFilterAndTestCallSettings(configData));
            }
            else
            {
                configDataArray.Add(DecodeChplusInterfaceSettings(configData));

                for (int configSubType = 3; configSubType <= 6; configSubType++)
                {
                    configDataArray.Add(DecodeChPlusPortAndURL(configSubType, configData));
                }
            }

            return Task.FromResult(configDataArray);
        }

        /// <summary>
        /// Payload is subtype, options, three zero bytes, the passcode length, the passcode, remote
        /// options, preferred slot and alternate slot. The length byte is counted after the
        /// passcode is added, so it covers everything after the two-byte header. Returns null when
        /// the JSON has no InterfaceSettingsData.
        /// </summary>
        private byte[] DecodeDiscoveryInterfaceSettings(string configData)
        {
            UltraSyncInterfaceSettingsData deserialized = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData)?.InterfaceSettingsData;

            if (deserialized == null)
            {
                return null;
            }

            byte options = deserialized.Options;

            var commandData = new List<byte>() {
                (byte)SendPanelCommonConfig.ConfigSubType.ULTRASYNC_OPTIONS,
                options,
                0,
                0,
                0,
                PASSCODE_LENGTH
            };

            string passcode = CryptoPrivate.DecryptCypherText(deserialized.Passcode);
            TcUtility.AddString(commandData, passcode, PASSCODE_LENGTH);

            commandData.Add(deserialized.RemoteOptions);
            commandData.Add(deserialized.PreferredSlot);
            commandData.Add(deserialized.AlternateSlot);

            var data = new List<byte>() {
                (byte)CPCommands.CommandCode.PROGRAM_DATA, // CODE
                (byte)commandData.Count // DATALENGTH
            };
            data.AddRange(commandData);

            return data.ToArray();
        }

        /// <summary>
        /// Frames the payload as outer 55 and counted length, then inner 5, a fixed 7 and the
        /// subtype. The inner 7 is a constant, not computed from the data. Besides building the
        /// packet, it sets the three path fields and triggers the comms path update.
        /// </summary>
        private byte[] DecodeChplusInterfaceSettings(string configData)
        {
            UltraSyncInterfaceSettingsData deserialized = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData)?.InterfaceSettingsData;

            if (deserialized == null)
            {
                return null;
            }

            var commandData = new List<byte>() {
                (byte) 5, // CODE
                (byte) 7, // DATALENGTH
                (byte) SendPanelCommonConfig.ConfigSubType.ULTRASYNC_OPTIONS
            };

            byte options = deserialized.Options;
            commandData.Add(options);
            // A null EthernetPathEnabled counts as false, so the stored path number becomes 0.
            _ethernetPathNo = (deserialized.EthernetPathEnabled ?? false) ? deserialized.EthernetCommPath : (byte)0;
            // The path number is sent only when the path is enabled. A disabled path leaves the
            // field at 0, so the update at 130 skips it.
            commandData.Add((deserialized.EthernetPathEnabled ?? false)? _ethernetPathNo : (byte)0);
            _radioPathNo = (deserialized.RadioPathEnabled ?? false) ? deserialized.RadioCommPath : (byte)0;
            commandData.Add((deserialized.RadioPathEnabled ?? false) ? _radioPathNo : (byte)0);

            // Kept in a field because the radio location chosen later depends on it.
            _radioExpanderLocation = deserialized.RadioExpanderLocation;
            commandData.Add(_radioExpanderLocation);
            commandData.Add(PASSCODE_LENGTH);

            string passcode = CryptoPrivate.DecryptCypherText(deserialized.Passcode);
            TcUtility.AddString(commandData, passcode, PASSCODE_LENGTH);

            commandData.Add(deserialized.RemoteOptions);

            var data = new List<byte>() {
                (byte) 55, // CODE
                (byte) commandData.Count // DATALENGTH
            };
            data.AddRange(commandData);

            // This must stay after the assignments at 110 and 112, because the filter and
            // test-call update reads _ethernetPathNo and _radioPathNo. Its return value is
            // discarded; it writes database records and sends the comms paths.
            SendFilterAndTestCallSettings(configData);

            return data.ToArray();
        }

        /// <summary>
        /// Returns the shared port/URL payload: the port as UInt16, a URL length byte, then the
        /// URL. A subtype outside 3 to 6 gives null. If the JSON has no PortAndUrlData list, a
        /// default UltraSyncPortAndUrlData is encoded, so a payload is still produced. If the list
        /// is present but the selected entry is null, the result is null. ElementAt throws when the
        /// list holds fewer entries than the index needs.
        /// </summary>
        private List<byte> BuildPortAndURLData(int configSubType, string configData)
        {
            if (configSubType < 3 || configSubType > 6)
            {
                return null;
            }

            // Subtype 3 maps to index 0 and subtype 6 to index 3.
            int index = configSubType - 3;

            UltraSyncPortAndUrlData deserialized = new UltraSyncPortAndUrlData();

            IList<UltraSyncPortAndUrlData> portAndURLData = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData)?.PortAndUrlData;

            if (portAndURLData != null)
            {
                deserialized = portAndURLData.ElementAt(index);

                if (deserialized == null)
                {
                    return null;
                }
            }

            var commandData = new List<byte>();

            TcUtility.AddUInt16(commandData, deserialized.PortNumber);

            string urlName = deserialized.UrlName ?? "";
            int urlNameStringLength = urlName.Length;
            if (urlNameStringLength > ULTRASYNC_URL_LENGTH)
            {
                urlName = urlName.Substring(0, ULTRASYNC_URL_LENGTH);
                urlNameStringLength = ULTRASYNC_URL_LENGTH;
            }

            // An empty URL is sent as one zero length byte with no string bytes. Otherwise the
            // length byte and the AddString width are the name length plus one. For example, "abc"
            // gives 4, and a 70-character name is cut to 64 and gives 65.
            if (urlNameStringLength == 0)
            {
                commandData.Add((byte)urlNameStringLength);
            }
            else
            {
                commandData.Add((byte)(urlNameStringLength + 1));
                TcUtility.AddString(commandData, urlName, urlNameStringLength + 1);
            }

            return commandData;
        }


        /// <summary>
        /// Frames the payload as PROGRAM_DATA, a length that counts the subtype byte plus the
        /// payload, then the subtype and payload. When BuildPortAndURLData returns null, this also
        /// returns null.
        /// </summary>
        private byte[] DecodeDiscoveryPortAndURL(int configSubType, string configData) {
            var commandData = BuildPortAndURLData(configSubType, configData);

            if (commandData != null)
            { 
                var command = new List<byte>() {
                    (byte) configSubType
                };

                command.AddRange(commandData);

                var data = new List<byte>() {
                    (byte) CPCommands.CommandCode.PROGRAM_DATA, // CODE
                    (byte) command.Count // DATALENGTH
                };

                data.AddRange(command);
                return data.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Same payload as the discovery form, but wrapped in the inner 5, fixed 7 and subtype
        /// header. The outer length byte after 55 counts that three-byte header as well as the
        /// payload.
        /// </summary>
        private byte[] DecodeChPlusPortAndURL(int configSubType, string configData)
        {
            var commandData = BuildPortAndURLData(configSubType, configData);

            if (commandData != null)
            {
                var command = new List<byte>() {
                    (byte) 5, // CODE
                    (byte) 7, // DATALENGTH
                    (byte) configSubType
                };

                command.AddRange(commandData);

                var data = new List<byte>() {
                    (byte) 55, // CODE
                    (byte) command.Count // DATALENGTH
                };

                data.AddRange(command);

                return data.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Updates the ethernet path first and the radio path second. Each call overwrites
        /// _isRadioPathUpdate before it is read, so the two updates do not affect each other. A
        /// path number of 0 skips that path, and the return value is always null.
        /// </summary>
        private byte[] SendFilterAndTestCallSettings(string configData)
        {
            //Send ethernet path
            if (_ethernetPathNo > 0)
            {
                SendFilterAndTestCallSettings(configData, _ethernetPathNo);
            }

            //Send radio path
            if (_radioPathNo > 0)
            {
                SendFilterAndTestCallSettings(configData, _radioPathNo, true);
            }

            return null;
        }

        /// <summary>
        /// Re-reads the whole options JSON on each call and looks up the stored config of the
        /// matching non-deleted device. It merges the filter and test-call settings into that
        /// config, saves it and sends it to the panel. Any missing step, such as no device, no
        /// config row or unparsable data, ends the call quietly.
        /// </summary>
        private void SendFilterAndTestCallSettings(string configData, int pathNo, bool isRadioPath = false)
        {
            UltraSyncOptionsData deserialized = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData);

            if (deserialized == null)
            {
                return;
            }

            var filterAndTestCallData = deserialized.FilterAndTestCallData;

            // Both the ethernet and the radio path are looked up under DeviceType.EthernetModule;
            // only pathNo tells them apart.
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.EthernetModule, _controllerId, pathNo);

            var serializedPathData = (from x in _dbContext.Devices
                                      join cfg in _dbContext.DeviceConfigs on x.Id equals cfg.DeviceId
                                      where x.DeviceUid == deviceUid && !x.IsDeleted
                                      select new { cfg.ConfigData }).FirstOrDefault()?.ConfigData;

            if (serializedPathData != null)
            {
                CommsPathGroupData commsPathGroupData = JsonSerializer.Deserialize<CommsPathGroupData>(serializedPathData);

                if (commsPathGroupData != null)
                {
                    // Whatever object reference CommonData held before the merge is put back into
                    // CommonData after it.
                    var backupCommonData = commsPathGroupData.CommonData;
                    // Must be set before the merge, because UpdateFilterAndTestCallSettings
                    // branches on this field.
                    _isRadioPathUpdate = isRadioPath;
                    UpdateFilterAndTestCallSettings(commsPathGroupData, filterAndTestCallData);
                    commsPathGroupData.CommonData = backupCommonData;

                    // A second lookup by the same UID fetches the DeviceConfigs row itself,
                    // because the first query only projected the ConfigData text.
                    var entity = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && !item.IsDeleted);
                    if (entity != null)
                    {
                        var item = _dbContext.DeviceConfigs.FirstOrDefault(item => item.DeviceId == entity.Id);
                        if (item != null)
                        {
                            // Serialized and save the data
                            item.ConfigData = JsonSerializer.Serialize(commsPathGroupData);
                            // The row is saved and the path sent only when serialization produced
                            // non-empty text.
                            if (!string.IsNullOrEmpty(item.ConfigData))
                            {
                                _dbContext.DeviceConfigs.Update(item);
                                _dbContext.SaveChanges();
                                // Send comms path config to the device
                                var handler = new SendCommsPathConfig(_commsConnection);
                                // Sent before this packet is returned, on the same connection; an
                                // exception reaches the caller.
                                handler.SetParameterAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.RequestWrite, DeviceUid = deviceUid }).GetAwaiter().GetResult();
                                // Runs after SetParameterAsync has finished, blocking the current
                                // thread until the send completes.
                                handler.DoCommandAsync(true).GetAwaiter().GetResult();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when either argument is null. When CommonData exists, the filter and
        /// test-call fields are copied into it, the credentials are cleared, and location and slot
        /// are set by path kind. When CommonData is null, the local commPath is only pointed at the
        /// incoming data, and none of the field copies run. The IP ports are set in either case.
        /// </summary>
        private void UpdateFilterAndTestCallSettings(CommsPathGroupData commsPathGroupData, CommsPathCommonData filterAndTestCallData)
        {
            if (filterAndTestCallData == null || commsPathGroupData == null)
            {
                return;
            }

            var commPath = commsPathGroupData.CommonData;
            var iPData = commsPathGroupData.IPData;
            var userAuthenData = commsPathGroupData.RequesUserAuthenticationData;

            if (commPath == null)
            {
                commPath = filterAndTestCallData;
            }
            else
            {
                commPath.FilterArea = filterAndTestCallData.FilterArea;
                commPath.FilterAreaGroup = filterAndTestCallData.FilterAreaGroup;
                commPath.Timezone = filterAndTestCallData.Timezone;
                commPath.MultibreakAlarmTimeout = filterAndTestCallData.MultibreakAlarmTimeout;
                commPath.FilterFlags = filterAndTestCallData.FilterFlags;
                commPath.ReportingFlags = filterAndTestCallData.ReportingFlags;
                commPath.TestOption = filterAndTestCallData.TestOption;
                commPath.TestCallHour = filterAndTestCallData.TestCallHour;
                commPath.TestCallMinute = filterAndTestCallData.TestCallMinute;
                commPath.TestDayOfWeek = filterAndTestCallData.TestDayOfWeek;
                commPath.SecPassword = "0000000000";

                if (userAuthenData == null)
                {
                    userAuthenData = new CommsPathRequesUserAuthenticationData();
                }

                userAuthenData.Username = "";
                userAuthenData.Password = "";

                // This uses the isRadioPath argument of the caller. A radio path
                // gets location 2, or 3 when the expander location is 2, with slot 4. Otherwise it
                // gets location 1, slot 2.
                if (_isRadioPathUpdate)
                {
                    // Worked values: expander location 2 gives location 3, slot 4; expander
                    // location 5 gives location 2, slot 4.
                    byte location = 2;
                    if (_radioExpanderLocation == 2)
                    {
                        location = 3;
                    }

                    commPath.Location = location;
                    commPath.Slot = 4;
                }
                else
                {
                    commPath.SecPassword = "0000000000";
                    commPath.Location = 1;
                    commPath.Slot = 2;
                }
            }       

            if (iPData == null)
            {
                iPData = new CommsPathIPData();
            }

            // The radio path uses port 8081 and the ethernet path uses 443.
            iPData.CISIP = "0.0.0.0";
            if (_isRadioPathUpdate)
            {
                iPData.ListenPort = 8081;
                iPData.SendPort = 8081;
            }
            else
            {
                iPData.ListenPort = 443;
                iPData.SendPort = 443;
            }
        }

        /// <summary>
        /// Payload is the FORMAT_FILTER_AND_TEST_CALL_DATA subtype followed by exactly ten bytes:
        /// area, area group, timezone, multibreak timeout, two flag bytes, test option, hour,
        /// minute and day. The length byte is therefore always 11. Returns null when that JSON
        /// section is missing.
        /// </summary>
        private byte[] DecodeDiscoveryUltraSyncFilterAndTestCallSettings(string configData)
        {
            DiscoveryUltraSyncFilterAndTestCallData deserialized = JsonSerializer.Deserialize<UltraSyncOptionsData>(configData)?.UltraSyncFilterAndTestCallData;

            if (deserialized == null)
            {
                return null;
            }

            var commandData = new List<byte>();

            // Area and area group are sent as alternatives. Area 3 with group 5 sends 3, 0 and
            // drops the group, while area 0 with group 5 sends 0, 5.
            if (deserialized.FilterArea > 0)
            {
                commandData.Add(deserialized.FilterArea);
                commandData.Add(0);
            }
            else
            {
                commandData.Add(0);
                commandData.Add(deserialized.FilterAreaGroup);
            }

            commandData.Add(deserialized.Timezone);
            commandData.Add(deserialized.MultibreakAlarmTimeout);
            commandData.Add(deserialized.FormatAndFilterFlags);
            commandData.Add(deserialized.FormatAndFilterFlags2);
            commandData.Add(deserialized.TestOption);
            commandData.Add(deserialized.TestCallHour);
            commandData.Add(deserialized.TestCallMinute);
            commandData.Add(deserialized.TestDayOfWeek);

            var command = new List<byte>() {
                (byte)SendPanelCommonConfig.ConfigSubType.FORMAT_FILTER_AND_TEST_CALL_DATA,
            };
            command.AddRange(commandData);

            var data = new List<byte>() {
                (byte) CPCommands.CommandCode.PROGRAM_DATA, // CODE
                (byte) command.Count // DATALENGTH
            };
            data.AddRange(command);

            return data.ToArray();
        }
    }
}
