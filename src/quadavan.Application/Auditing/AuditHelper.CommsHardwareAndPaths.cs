/*
 * Turns device configuration edits into audit entries for flag and enum fields, using readable
 * labels instead of raw numbers. Each handler builds a byte-to-label map from
 * `_localizationSource`. It wraps the map, the device, the stored config, the submitted input, the
 * field name and the FLAGS or ENUMS kind in a `FlagsEnumsDto`, then passes it to an overload of
 * `HandleFlagsEnums`. Those overloads take no scope, a parent property name or an integer.
 * `HandleCommsPathFlagsAndEnums` runs the comms-path handlers in a fixed sequence. The Slot and
 * SubFormat handlers compare submitted and stored JSON themselves, because their labels depend on
 * a sibling field. Names handled elsewhere are passed to `AddExcludeProp`.
 */
using Abp.Extensions;
using Abp.Localization.Sources;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using quadavan.Configuration;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.Auditing
{
    public partial class AuditHelper
    {
        /// <summary>
        /// Every handler reads its labels from this source, so it must be assigned before any
        /// handler runs. Once a handler's null guard passes, a null source causes a
        /// `NullReferenceException` at the first `GetString`. `HandleCommsPathLocationEnums` calls
        /// `GetString` before its guard, so it needs the source even when the guard fails.
        /// </summary>
        protected ILocalizationSource _localizationSource;

        /// <summary>
        /// Labels the three ethernet flag positions (0–2). On Discovery V2 devices the field is
        /// handled under the "OnBoardData" parent property. Otherwise it goes through the integer
        /// overload with 1. `ExcludeFields` excludes "OnBoardData" for the non-V2 interface types
        /// 6, 8 and 10.
        /// </summary>
        private void HandleCommsHardwareEthernetFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, bool isDiscoveryV2)
        {
            // The three null checks appear in nearly every handler. If any one fails, the handler
            // does nothing. `input` itself is not checked, because `input.ConfigData` dereferences
            // it, so callers must pass a non-null input.
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("EnableEthernet") },
                    { 1, _localizationSource.GetString("EnableDHCP") },
                    { 2, _localizationSource.GetString("EnablePing") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "EthernetFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                if (isDiscoveryV2)
                    HandleFlagsEnums(flagsEnumsDto, "OnBoardData");
                else
                    HandleFlagsEnums(flagsEnumsDto, 1);
            }
        }

        /// <summary>
        /// USB mode is an ENUMS field with two values, 0 and 1. It uses the same integer overload
        /// with 1 as the non-V2 ethernet flags.
        /// </summary>
        private void HandleCommsHardwareUsbFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Host") },
                    { 1, _localizationSource.GetString("Slave") },
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "USBFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, 1);
            }
        }

        /// <summary>
        /// SIM authentication is an ENUMS field with values 0–2, scoped to the "SimsData" parent
        /// property.
        /// </summary>
        private void HandleCommsHardwareSimAuthenticationEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("None") },
                    { 1, _localizationSource.GetString("PAP") },
                    { 2, _localizationSource.GetString("CHAP") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "SimAuthentication",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "SimsData");
            }
        }

        /// <summary>
        /// Expander handling depends on the discovery generation. On V2 it labels three fields
        /// through the unscoped overload: the interface flags, the toggle frequency and the toggle
        /// day of week. On older devices it labels only `InterfaceType`, whose known values are 6,
        /// 8 and 10.
        /// </summary>
        private void HandleCommsHardwareExpanderEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, bool isDiscoveryV2)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                if (isDiscoveryV2)
                {
                    // On V2 devices `InterfaceType` gets no label map here. Its name is handed to
                    // `AddExcludeProp` before the V2 fields are processed.
                    AddExcludeProp("InterfaceType");

                    Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                    {
                        { 0, _localizationSource.GetString("Enable4GRadio") },
                        { 1, _localizationSource.GetString("EnableWebInterface") }
                    };

                    FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                    {
                        UmsDevice = umsDevice,
                        DeviceConfig = deviceConfig,
                        Input = input,
                        FieldName = "InterfaceFlags",
                        FlagsEnums = flagsEnums,
                        FieldType = FieldType.FLAGS
                    };

                    HandleFlagsEnums(flagsEnumsDto);

                    // Reassigning the local variable replaces the dictionary without touching the
                    // one already stored in the first descriptor. Each call therefore keeps its
                    // own label set.
                    flagsEnums = new Dictionary<byte, string>
                    {
                        { 0, _localizationSource.GetString("FrequencyNever") },
                        { 1, _localizationSource.GetString("FrequencyHourly") },
                        { 2, _localizationSource.GetString("Frequency4Hourly") },
                        { 3, _localizationSource.GetString("Daily") },
                        { 4, _localizationSource.GetString("Weekly") }
                    };

                    flagsEnumsDto = new FlagsEnumsDto
                    {
                        UmsDevice = umsDevice,
                        DeviceConfig = deviceConfig,
                        Input = input,
                        FieldName = "ToggleFrequency",
                        FlagsEnums = flagsEnums,
                        FieldType = FieldType.ENUMS
                    };

                    HandleFlagsEnums(flagsEnumsDto);

                    // Day indices run from 0 for Sunday to 6 for Saturday.
                    // `HandleCommsPathTestCallsEnums` uses the same numbering for `TestDayOfWeek`.
                    flagsEnums = new Dictionary<byte, string>
                    {
                        { 0, _localizationSource.GetString("Sunday") },
                        { 1, _localizationSource.GetString("Monday") },
                        { 2, _localizationSource.GetString("Tuesday") },
                        { 3, _localizationSource.GetString("Wednesday") },
                        { 4, _localizationSource.GetString("Thursday") },
                        { 5, _localizationSource.GetString("Friday") },
                        { 6, _localizationSource.GetString("Saturday") }
                    };

                    flagsEnumsDto = new FlagsEnumsDto
                    {
                        UmsDevice = umsDevice,
                        DeviceConfig = deviceConfig,
                        Input = input,
                        FieldName = "ToggleDayOfWeek",
                        FlagsEnums = flagsEnums,
                        FieldType = FieldType.ENUMS
                    };

                    HandleFlagsEnums(flagsEnumsDto);
                }
                else
                {

                    // The keys are sparse: only 6, 8 and 10 have labels. These are the same three
                    // values that make `ExcludeFields` exclude "OnBoardData". Any other stored or
                    // submitted value has no entry in this map.
                    Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                    {
                        { 6, _localizationSource.GetString("TS1053_3G") },
                        { 8, _localizationSource.GetString("TS1054_4G") },
                        { 10, _localizationSource.GetString("Discovery4GRadio") }
                    };

                    FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                    {
                        UmsDevice = umsDevice,
                        DeviceConfig = deviceConfig,
                        Input = input,
                        FieldName = "InterfaceType",
                        FlagsEnums = flagsEnums,
                        FieldType = FieldType.ENUMS
                    };

                    HandleFlagsEnums(flagsEnumsDto);
                }
            }
        }

        /// <summary>
        /// Labels the four Discovery WiFi flag positions (0–3), then the two security enums. All
        /// three fields are scoped to the "DiscoveryWifiData" parent property.
        /// </summary>
        private void HandleDiscoveryWifiFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Enabled") },
                    { 1, _localizationSource.GetString("WebInterfaceEnabled") },
                    { 2, _localizationSource.GetString("InfrastructureNonAdHoc") },
                    { 3, _localizationSource.GetString("StaticNonDHCP") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "Flags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, "DiscoveryWifiData");

                // This single `Security0`–`Security6` map serves both `AdHocSecurity` and
                // `InfrastructureSecurity`.
                flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Security0") },
                    { 1, _localizationSource.GetString("Security1") },
                    { 2, _localizationSource.GetString("Security2") },
                    { 3, _localizationSource.GetString("Security3") },
                    { 4, _localizationSource.GetString("Security4") },
                    { 5, _localizationSource.GetString("Security5") },
                    { 6, _localizationSource.GetString("Security6") },
                };

                flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "AdHocSecurity",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "DiscoveryWifiData");

                // The descriptor reuses the same dictionary instance as the ad-hoc one. Changing
                // this label set changes both fields.
                flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "InfrastructureSecurity",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "DiscoveryWifiData");
            }
        }

        /// <summary>
        /// Reads the submitted `InterfaceType` and, for 6, 8 or 10, adds "OnBoardData" to the
        /// excluded properties. Nothing happens when ConfigData is null, the property is absent or
        /// the value is any other number.
        /// </summary>
        private void ExcludeFields(CreateOrEditDeviceDto input)
        {
            if (input.ConfigData != null)
            {
                // `ConfigData` is turned into a string and parsed as a JSON object, so text that
                // is not a JSON object throws here. `Capitalize` runs before the lookup, so the
                // name match below is against its output.
                var jobj = Capitalize(JObject.Parse(input.ConfigData.ToString()));
                // Only top-level properties of the root object are searched. Because of
                // `HasValues`, a property whose value is a primitive rather than a container is
                // not matched.
                JProperty item = jobj.Properties().ToList().Find(e => e.HasValues && e.Name == "InterfaceType");

                if (item != null && item.HasValues)
                {
                    // Abp's `To<int>` converts the token's value. A value that cannot become an
                    // int throws rather than being skipped.
                    int itemValue = item.Value.To<int>();

                    // Example: `InterfaceType` 8 falls into the case group and excludes
                    // "OnBoardData". A value of 7 matches no case and adds nothing.
                    switch (itemValue)
                    {
                        case 6:
                        case 8:
                        case 10:
                            AddExcludeProp("OnBoardData");
                            break;
                    }
                }
            }
        }



        /// <summary>
        /// Public entry point for comms-path auditing. It calls the nine path handlers one after
        /// another with the same arguments. Each handler applies its own guard, so a missing piece
        /// skips the handlers that need it rather than the whole pass. The Slot and SubFormat
        /// handlers additionally require non-empty stored ConfigData.
        /// </summary>
        public void HandleCommsPathFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            HandleCommsPathFormatFilterReportingFlags(input, umsDevice, deviceConfig);
            HandleCommsPathLocationEnums(input, umsDevice, deviceConfig);
            HandleCommsPathInterfacePortEnums(input, umsDevice, deviceConfig);
            HandleCommsPathReportFormatEnums(input, umsDevice, deviceConfig);
            HandleCommsPathSubFormatEnums(input, umsDevice, deviceConfig);
            HandleCommsPathModemFlags(input, umsDevice, deviceConfig);
            HandleCommsPathTestCallsEnums(input, umsDevice, deviceConfig);
            HandleCommsPathIpConfigFlags(input, umsDevice, deviceConfig);
            HandleCommsPathEncryptionTypeEnums(input, umsDevice, deviceConfig);
        }

        /// <summary>
        /// Handles four byte-wide flag fields: `FormatFlags`, `FilterFlags`, `ReportingFlags` and
        /// `ExtraFlags`. Each has labels for positions 0–7 and goes through the integer overload
        /// with 0.
        /// </summary>
        private void HandleCommsPathFormatFilterReportingFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("AlwaysConnect") },
                    { 1, _localizationSource.GetString("ConnectOnEvent") },
                    { 2, _localizationSource.GetString("ConnectOnService") },
                    { 3, _localizationSource.GetString("StayConnectedOnEmptyBuffer") },
                    { 4, _localizationSource.GetString("ControlCommand") },
                    { 5, _localizationSource.GetString("ConnectOnBufferAt80Percent") },
                    { 6, _localizationSource.GetString("TriggerPathFailEvents") },
                    { 7, _localizationSource.GetString("UseAreaAccountCode") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "FormatFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, 0);

                flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("SendEventsOutsideOfTimezone") },
                    { 1, _localizationSource.GetString("RemoveUnsentEvents") },
                    { 2, _localizationSource.GetString("CommonOpenClose") },
                    { 3, _localizationSource.GetString("MultiBreakAlarms") },
                    { 4, _localizationSource.GetString("MultiBreakRestores") },
                    { 5, _localizationSource.GetString("IsolatedInputsTriggerPath") },
                    { 6, _localizationSource.GetString("ReportSystemAlarms") },
                    { 7, _localizationSource.GetString("ReportOpenClose") }
                };

                flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "FilterFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, 0);

                // "Spare" fills the positions that carry no named option, so every position 0–7
                // still has a label. Duplicate label text is allowed because only the keys must be
                // unique.
                flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("ReportAlarmEvents") },
                    { 1, _localizationSource.GetString("ReportAccessEvents") },
                    { 2, _localizationSource.GetString("ReportConnectionEvents") },
                    { 3, _localizationSource.GetString("TriggersHB_LinkFailEvents") },
                    { 4, _localizationSource.GetString("Spare") },
                    { 5, _localizationSource.GetString("DisarmClearsPendingAlarms") },
                    { 6, _localizationSource.GetString("Spare") },
                    { 7, _localizationSource.GetString("Spare") }
                };

                flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ReportingFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, 0);

                // Only position 0 has a named option here. Positions 1–7 are all labelled "Spare".
                flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("ReportCommunicationEvents") },
                    { 1, _localizationSource.GetString("Spare") },
                    { 2, _localizationSource.GetString("Spare") },
                    { 3, _localizationSource.GetString("Spare") },
                    { 4, _localizationSource.GetString("Spare") },
                    { 5, _localizationSource.GetString("Spare") },
                    { 6, _localizationSource.GetString("Spare") },
                    { 7, _localizationSource.GetString("Spare") }
                };

                flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ExtraFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, 0);
            }
        }

        /// <summary>
        /// Location is an ENUMS field scoped to "CommonData". Values 2–4 are built from the
        /// localized expander word plus a number one lower than the key. Example: with the word
        /// "Expander", value 3 is labelled "Expander 2".
        /// </summary>
        private void HandleCommsPathLocationEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // This lookup runs before the null guard, so it executes even when the method returns
            // without auditing anything.
            string expander = _localizationSource.GetString("Expander");

            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("None") },
                    { 1, _localizationSource.GetString("Onboard") },
                    { 2, $"{expander} 1" },
                    { 3, $"{expander} 2" },
                    { 4, $"{expander} 3" },
                    { 5, _localizationSource.GetString("UltraSync") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "Location",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "CommonData");
            }
        }

        /// <summary>
        /// Report format is an ENUMS field with values 0–12, scoped to "CommonData".
        /// `HandleCommsPathSubFormatEnums` reads this same field from the submitted data to choose
        /// its sub-format labels.
        /// </summary>
        private void HandleCommsPathReportFormatEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("None") },
                    { 1, _localizationSource.GetString("ContactID_ModemDTMF") },
                    { 2, _localizationSource.GetString("ComputerPolled") },
                    { 3, _localizationSource.GetString("ComputerEventDriven") },
                    { 4, _localizationSource.GetString("IP_Receiver") },
                    { 5, _localizationSource.GetString("STU_Interface") },
                    { 6, _localizationSource.GetString("Printer") },
                    { 7, _localizationSource.GetString("C_BUS") },
                    { 8, _localizationSource.GetString("DVMReTimeStamping") },
                    { 9, _localizationSource.GetString("IP_ReceiverWithNames") },
                    { 10, _localizationSource.GetString("MobileDevice") },
                    { 11, _localizationSource.GetString("UltraSync") },
                    { 12, _localizationSource.GetString("HighLevelLiftController") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ReportFormat",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "CommonData");
            }
        }

        /// <summary>
        /// Audits the `CommonData.Slot` interface port directly instead of through
        /// `HandleFlagsEnums`. The meaning of a slot number depends on the submitted `Location`, so
        /// the label map is chosen per call. It requires both the submitted and stored JSON.
        /// Nothing is logged unless the slot value actually changed.
        /// </summary>
        private void HandleCommsPathInterfacePortEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            string key = "Slot";
            string parentKey = "CommonData";

            // Unlike the `FlagsEnumsDto`-based handlers, this one also needs non-empty stored
            // ConfigData, because it parses that text itself below.
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                JObject inputJObject = JObject.Parse(input.ConfigData.ToString());
                JObject configJObject = JObject.Parse(deviceConfig.ConfigData);
                // Both objects must contain a "CommonData" property after `Capitalize`. If it is
                // missing, `SingleOrDefault` returns null and reading `.Value` throws. Two
                // properties with that name make `SingleOrDefault` throw as well.
                var inputValue = Capitalize(inputJObject).Properties().SingleOrDefault(p => p.Name == parentKey).Value;
                var configValue = Capitalize(configJObject).Properties().SingleOrDefault(p => p.Name == parentKey).Value;

                // The comparison only runs when "CommonData" is an object on both sides and each
                // side has a Slot entry. Otherwise nothing is logged or excluded.
                if (inputValue.Type == JTokenType.Object && configValue.Type == JTokenType.Object &&
                    inputValue[key] != null && configValue[key] != null)
                {
                    // `Value<int>` converts the JSON token. A non-numeric Slot throws instead of
                    // being treated as unchanged.
                    int currentValue = inputValue[key].Value<int>();
                    int previousValue = configValue[key].Value<int>();

                    if (currentValue != previousValue)
                    {
                        Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>();

                        // The label set follows the submitted `Location`, not the stored one.
                        // Location 1 gets the onboard list, 2 and 3 the expander list, and 5 a
                        // single Ethernet entry at key 2. Any other location, including 0 and 4,
                        // leaves the empty dictionary created above.
                        switch (inputValue["Location"].Value<int>())
                        {
                            case 1:
                                flagsEnums = new Dictionary<byte, string>
                                {
                                    { 0, _localizationSource.GetString("None") },
                                    { 1, _localizationSource.GetString("RS232_STU") },
                                    { 2, _localizationSource.GetString("Ethernet") },
                                    { 3, _localizationSource.GetString("Modem") },
                                    { 4, _localizationSource.GetString("USB") }
                                };

                                break;
                            case 2:
                            case 3:
                                flagsEnums = new Dictionary<byte, string>
                                {
                                    { 0, _localizationSource.GetString("None") },
                                    { 1, _localizationSource.GetString("RS232_STU") },
                                    { 2, _localizationSource.GetString("Ethernet") },
                                    { 3, _localizationSource.GetString("WIFI") },
                                    { 4, _localizationSource.GetString("GSM_SIM1") }
                                };

                                break;
                            case 5:
                                flagsEnums = new Dictionary<byte, string>
                                {
                                    { 2, _localizationSource.GetString("Ethernet") }
                                };
                                break;
                        }

                        // Example: Location 1 with Slot changed from 2 to 4 passes previous 2
                        // ("Ethernet") and current 4 ("USB"). An empty map still passes the raw
                        // numbers.
                        AddEnumsChangesLog(flagsEnums, previousValue, currentValue, key);
                        // `inputValue` is the value of the "CommonData" property, so `Parent.Path`
                        // is that property's path. The excluded name becomes "CommonData Slot",
                        // with a space. It is only registered when a change was logged above.
                        AddExcludeProp($"{inputValue.Parent.Path} {key}");
                    }
                }
            }
        }

        /// <summary>
        /// Audits `CommonData.SubFormat` in the same way as the Slot handler. Here the label set is
        /// chosen by the submitted `ReportFormat`, and the method has the same preconditions on
        /// both JSON documents.
        /// </summary>
        private void HandleCommsPathSubFormatEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            string key = "SubFormat";
            string parentKey = "CommonData";

            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                JObject inputJObject = JObject.Parse(input.ConfigData.ToString());
                JObject configJObject = JObject.Parse(deviceConfig.ConfigData);
                var inputValue = Capitalize(inputJObject).Properties().SingleOrDefault(p => p.Name == parentKey).Value;
                var configValue = Capitalize(configJObject).Properties().SingleOrDefault(p => p.Name == parentKey).Value;

                if (inputValue.Type == JTokenType.Object && configValue.Type == JTokenType.Object &&
                    inputValue[key] != null && configValue[key] != null)
                {
                    int currentValue = inputValue[key].Value<int>();
                    int previousValue = configValue[key].Value<int>();

                    if (currentValue != previousValue)
                    {
                        Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>();
                        // `ReportFormat` 1 and 4 share a two-entry list, 5 adds plain ContactID,
                        // and 6 gives printer types. Every other report format leaves the map
                        // empty. Example: `ReportFormat` 6 with SubFormat changed from 1 to 2
                        // passes previous 1 ("HP_Laser") and current 2 ("Epson").
                        switch (inputValue["ReportFormat"].Value<int>())
                        {
                            case 1:
                            case 4:
                                flagsEnums = new Dictionary<byte, string>
                                {
                                    { 0, _localizationSource.GetString("None") },
                                    { 1, _localizationSource.GetString("ContactID_Hex") }
                                };

                                break;

                            case 5:
                                flagsEnums = new Dictionary<byte, string>
                                {
                                    { 0, _localizationSource.GetString("None") },
                                    { 1, _localizationSource.GetString("ContactID") },
                                    { 2, _localizationSource.GetString("ContactID_Hex") }
                                };

                                break;

                            case 6:
                                flagsEnums = new Dictionary<byte, string>
                                {
                                    { 0, _localizationSource.GetString("None") },
                                    { 1, _localizationSource.GetString("HP_Laser") },
                                    { 2, _localizationSource.GetString("Epson") },
                                    { 3, _localizationSource.GetString("Debug") }
                                };

                                break;
                        }

                        AddEnumsChangesLog(flagsEnums, previousValue, currentValue, key);
                        // This registers "CommonData SubFormat" in the same way the Slot handler
                        // registers its key.
                        AddExcludeProp($"{inputValue.Parent.Path} {key}");
                    }
                }
            }
        }

        /// <summary>
        /// Modem behaviour flags, positions 0–2, scoped to the "PhoneData" parent property.
        /// </summary>
        private void HandleCommsPathModemFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("AutoAnswer") },
                    { 1, _localizationSource.GetString("CallBack") },
                    { 2, _localizationSource.GetString("DTMF_Dial") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ModemFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, "PhoneData");
            }
        }

        /// <summary>
        /// Handles two ENUMS fields under "CommonData": `TestOption` with values 0–8 and
        /// `TestDayOfWeek` with values 0–6. Each gets its own freshly built map.
        /// </summary>
        private void HandleCommsPathTestCallsEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("NoTestCall") },
                    { 1, _localizationSource.GetString("TestOnceA_Day") },
                    { 2, _localizationSource.GetString("TestOnceA_Week") },
                    { 3, _localizationSource.GetString("TestOnceA_DayIfNoEvent") },
                    { 4, _localizationSource.GetString("TestOnceA_WeekIfNoEvent") },
                    { 5, _localizationSource.GetString("TestFourHourly") },
                    { 6, _localizationSource.GetString("TestFourHourlyIfNoEvent") },
                    { 7, _localizationSource.GetString("TestHourly") },
                    { 8, _localizationSource.GetString("TestHourlyIfNoEvent") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "TestOption",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "CommonData");

                flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Sunday") },
                    { 1, _localizationSource.GetString("Monday") },
                    { 2, _localizationSource.GetString("Tuesday") },
                    { 3, _localizationSource.GetString("Wednesday") },
                    { 4, _localizationSource.GetString("Thursday") },
                    { 5, _localizationSource.GetString("Friday") },
                    { 6, _localizationSource.GetString("Saturday") }
                };

                flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "TestDayOfWeek",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "CommonData");
            }
        }

        /// <summary>
        /// IP flags only label positions 0, 2 and 3. Position 1 has no entry in the map.
        /// </summary>
        private void HandleCommsPathIpConfigFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("IpOptions") },
                    { 2, _localizationSource.GetString("DynamicComputerAddress") },
                    { 3, _localizationSource.GetString("ServerOrClient") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "IPFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, "IPData");
            }
        }

        /// <summary>
        /// Encryption type is an ENUMS field with values 0–3, scoped to "EncryptionData".
        /// </summary>
        private void HandleCommsPathEncryptionTypeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("None") },
                    { 1, _localizationSource.GetString("TwoFish128_Bit") },
                    { 2, _localizationSource.GetString("AES_CBC128_Bit") },
                    { 3, _localizationSource.GetString("AES_CBC256_Bit") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "EncryptionType",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "EncryptionData");
            }
        }

        /// <summary>
        /// Public, and not called from `HandleCommsPathFlagsAndEnums`. It labels the door's
        /// `ReaderLocation` with values 0–2 through the unscoped overload.
        /// </summary>
        public void HandleStdDoorDiscoveryReaders(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("DefaultRASorDWIInterface") },
                    { 1, _localizationSource.GetString("DiscoveryWiegandInterface1") },
                    { 2, _localizationSource.GetString("DiscoveryWiegandInterface2") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ReaderLocation",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto);
            }
        }

        /// <summary>
        /// Public, and not called from `HandleCommsPathFlagsAndEnums`. One map of reader locations
        /// (0–2) is reused for both `LocalReaderLocation` and `RemoteReaderLocation`.
        /// </summary>
        public void HandleStdLiftDiscoveryReaders(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("DefaultRASorDWIInterface") },
                    { 1, _localizationSource.GetString("DiscoveryWiegandInterface1") },
                    { 2, _localizationSource.GetString("DiscoveryWiegandInterface2") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "LocalReaderLocation",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto);

                // This descriptor shares the dictionary instance from the local-reader descriptor,
                // so the two fields always carry identical labels.
                flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "RemoteReaderLocation",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto);
            }
        }
    }
}
