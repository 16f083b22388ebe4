/*
 * Builds audit information about the option flags and coded settings of door and lift devices when
 * a device is created or edited. HandleDoorFlagsAndEnums chooses a fixed sequence of handlers from
 * input.Type. Most handlers pair byte codes with localized labels. Each wraps that map, the
 * incoming DTO, the stored Device and its DeviceConfig in a FlagsEnumsDto and passes it to
 * HandleFlagsEnums. With it goes the name of the ConfigData section that holds the field, or a
 * pair of names. HandleTimezone works differently: it parses the new and stored ConfigData JSON
 * itself, compares one value under AccessOptionsData, adds a ChangeLog to the shared _umsAuditInfo
 * and registers the key through AddExcludeProp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Localization.Sources;
using Abp.Timing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using JsonFormatting = Newtonsoft.Json.Formatting;
using JsonProperty = Newtonsoft.Json.Linq.JProperty;

namespace quadavan.Auditing
{
    public partial class AuditHelper
    {
        /// <summary>
        /// To handle the changed log of flags and enums for door and lift devices.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        public void HandleDoorFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // Only these four branches do any work; for any other device type the method returns
            // without calling a handler. Each branch is a fixed list of calls made in order, so a
            // new check for a device type belongs inside that type's branch.
            if (input.Type == DeviceType.DOOR)
            {
                // Standard doors use the six handlers grouped in HandleStandardDoorFlagsAndEnums
                // and share none of the NAC handlers.
                HandleStandardDoorFlagsAndEnums(input, umsDevice, deviceConfig);
            }
            else if (input.Type == DeviceType.FOURDCDOOR)
            {
                // 4DC doors use the option handlers plus the 4DC card format map and the two
                // hardware input lists.
                Handle4DCDoorFlagsAndEnums(input, umsDevice, deviceConfig);
            }
            else if (input.Type == DeviceType.FOURDCLIFT)
            {
                // 4DC lifts have a single handler of their own and share nothing with the door
                // branches.
                Handle4DCLiftFlags(input, umsDevice, deviceConfig);
            }
            else if (input.Type == DeviceType.NACLIFT || input.Type == DeviceType.NACDOOR)
            {
                // NAC lifts and NAC doors first share this block of bus address, reader and
                // timezone checks, and only then run the handlers specific to their type.
                HandleGeneralOptionSecurityKeyLocationBusAddressEnums(input, umsDevice, deviceConfig);
                HandleReaderOptionsFlags(input, umsDevice, deviceConfig);
                HandleReaderWiegandLedOptionsEnums(input, umsDevice, deviceConfig);
                HandleReaderCardFormatEnums(input, umsDevice, deviceConfig);
                HandleReaderLocationBusAddressEnums(input, umsDevice, deviceConfig);
                // Both calls read different keys of the same AccessOptionsData section. Each
                // compares and logs on its own, so one timezone change can be recorded without the
                // other.
                HandleTimezone(input, umsDevice, deviceConfig, "OverrideTimezone");
                HandleTimezone(input, umsDevice, deviceConfig, "LowSecurityTimezone");

                // Here the type is tested again to split the shared NAC path into the lift-only
                // and door-only handlers.
                if (input.Type == DeviceType.NACLIFT)
                {
                    // The lift and the door each build their own AccessOptions map. The lift map
                    // holds only three of the door map's codes.
                    HandleNacLiftAccessOptionsFlags(input, umsDevice, deviceConfig);
                    HandleNacLiftFlagsAndEnums(input, umsDevice, deviceConfig);
                }
                else if (input.Type == DeviceType.NACDOOR)
                {
                    // The door-only handlers cover access options, alarm control, shunt and
                    // egress, lock type, hardware bus addresses and interlocks, in this order.
                    HandleNacDoorAccessOptionsFlags(input, umsDevice, deviceConfig);
                    HandleNacDoorReadersAlarmControlModeEnums(input, umsDevice, deviceConfig);
                    HandleNacDoorAlarmControlOptionFlags(input, umsDevice, deviceConfig);
                    HandleNacDoorShuntEgressFlagsAndEnums(input, umsDevice, deviceConfig);
                    HandleLockTypeEnums(input, umsDevice, deviceConfig);
                    HandleNacDoorBusAddressEnums(input, umsDevice, deviceConfig);
                    HandleNacDoorInterlocksFlags(input, umsDevice, deviceConfig);
                }
            }
        }

        /// <summary>
        /// To hanlde flags and enums for standard door devices.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleStandardDoorFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // None of these methods returns a value, so each call works independently of the
            // others' results.
            HandleOverrideReportingOptionsFlags(input, umsDevice, deviceConfig);
            HandleShuntTypeEnums(input, umsDevice, deviceConfig);
            HandleShuntAndEgressOptionsFlags(input, umsDevice, deviceConfig);
            HandleDoorTypeEnums(input, umsDevice, deviceConfig);
            HandleReadeAlarmControlEnums(input, umsDevice, deviceConfig);
            HandleAlarmControlOptionsFlags(input, umsDevice, deviceConfig);
        }

        /// <summary>
        /// To hanlde flags and enums for 4DC door devices.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void Handle4DCDoorFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            Handle4DCDoorOptionFlags(input, umsDevice, deviceConfig);
            Handle4DCDoorOption1AntiPassbackEnums(input, umsDevice, deviceConfig);
            Handle4DCDoorOption2ShuntEnums(input, umsDevice, deviceConfig);
            Handle4DCDoorOption2AlarmOptionEnums(input, umsDevice, deviceConfig);
            Handle4DCDoorOption3EgressEnums(input, umsDevice, deviceConfig);
            Handle4DCDoorOption5LedEnums(input, umsDevice, deviceConfig);
            // This uses the 4DC card format map, in which code 1 has no label. NAC devices instead
            // use the reader card format map.
            HandleCardFormatEnums(input, umsDevice, deviceConfig);
            // The same hardware input handler runs twice with different field names, once for the
            // shunt inputs and once for the interlock inputs.
            Handle4DCDoorHardwareInputFlags(input, umsDevice, deviceConfig, "ShuntInputs");
            Handle4DCDoorHardwareInputFlags(input, umsDevice, deviceConfig, "InterlockInputs");
        }
        /// <summary>
        /// To hanlde flags and enums for shunt and egress options of nac door device.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorShuntEgressFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // Shunt, anti-passback and egress values all sit in the ShuntPassbackEgressData
            // section, so each of these five handlers passes that same section name.
            HandleNacDoorShuntTypeEnums(input, umsDevice, deviceConfig);
            HandleNacDoorShuntOptionFlags(input, umsDevice, deviceConfig);
            HandleNacDoorAntiPassbackEnums(input, umsDevice, deviceConfig);
            HandleNacDoorEgressTypeEnums(input, umsDevice, deviceConfig);
            HandleNacDoorEgressOptionFlags(input, umsDevice, deviceConfig);
        }

        /// <summary>
        /// Handle nac door egress flags.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorEgressOptionFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // The handler does nothing when the stored device, its stored config or the incoming
            // ConfigData is null. This same guard opens every map-building handler in this class.
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Only codes 0 and 2 are labelled. Code 1 has no entry in this map.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("EgressInDisabledWhenSecure") },
                    { (byte)2, _localizationSource.GetString("EgressReporting") }
                };
                // FieldType.FLAGS tells HandleFlagsEnums to treat EgressOptions as flags.
                // EgressType, below, is marked ENUMS because it holds a single coded value.
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "EgressOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                // The second argument names the ConfigData section that holds the EgressOptions
                // field.
                HandleFlagsEnums(flagsEnumsDto, "ShuntPassbackEgressData");
            }
        }

        /// <summary>
        /// Handle nac door egress type enums.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorEgressTypeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // EgressType takes one of three codes, 0 to 2. A stored value of 3 or more has no
                // label in this map.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("EgressTimed") },
                    { (byte)1, _localizationSource.GetString("EgressHeld") },
                    { (byte)2, _localizationSource.GetString("EgressShuntsOnly") }
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "EgressType",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "ShuntPassbackEgressData");
            }
        }

        /// <summary>
        /// Handle nac door anti passback type enums.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorAntiPassbackEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Codes 0 to 3 are labelled. The FieldName below keeps the spelling Antipassback
                // with a lower-case p, and must match the field name in the data exactly.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("AntiPassbackDisabled") },
                    { (byte)1, _localizationSource.GetString("SoftAntiPassback") },
                    { (byte)2, _localizationSource.GetString("HardAntiPassback") },
                    { (byte)3, _localizationSource.GetString("TimedHardAntiPassback") }
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "Antipassback",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "ShuntPassbackEgressData");
            }
        }

        /// <summary>
        /// Handle nac door shunt flags.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorShuntOptionFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Two shunt option codes, 0 and 1, are labelled. They are marked as flags, unlike
                // ShuntType, which is a single enumerated value in the same section.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("ShuntUntilDoorCloses") },
                    { (byte)1, _localizationSource.GetString("CancelShuntWhenDoorSecures") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ShuntOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, "ShuntPassbackEgressData");
            }
        }

        /// <summary>
        /// Handle nac door shunt type enums.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorShuntTypeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Each ShuntType code from 0 to 3 maps to one shunting mode. This field shares
                // ShuntPassbackEgressData with ShuntOptions, which is handled right after it.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("NoShunting") },
                    { (byte)1, _localizationSource.GetString("InputShunting") },
                    { (byte)2, _localizationSource.GetString("InputShuntingAndDOTL") },
                    { (byte)3, _localizationSource.GetString("AutoShuntingAndDOTL") }
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ShuntType",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "ShuntPassbackEgressData");
            }
        }

        /// <summary>
        /// Handle nac door alarm control flags.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorAlarmControlOptionFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Codes 0, 1 and 5 are labelled for AlarmControlOption. Codes 2 to 4 have no
                // entry.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("InReaderDeniedIfAreaSecured") },
                    { (byte)1, _localizationSource.GetString("OutReaderDeniedIfAreaSecured") },
                    { (byte)5, _localizationSource.GetString("DoorUnlockControlsInAreas") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "AlarmControlOption",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                // This first call must run before the DTO is changed below, because the same
                // FlagsEnumsDto object is reused for the second field.
                HandleFlagsEnums(flagsEnumsDto, "AlarmControlData");
                // A new dictionary is assigned rather than editing the first one, so the map
                // handed to the first call is left as it was.
                flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("LowSecurityWhenInAreasDisarmed") },
                    { (byte)1, _localizationSource.GetString("LockDoorWhenInAreasArmed") },
                    { (byte)2, _localizationSource.GetString("UnlockDoorWhenInAreasDisarArmed") }
                };
                // Only FlagsEnums and FieldName change here. The device, config, input and
                // FieldType.FLAGS carry over from the first field.
                flagsEnumsDto.FlagsEnums = flagsEnums;
                flagsEnumsDto.FieldName = "AlarmControlOption2";
                // AlarmControlOption2 is read from the same AlarmControlData section, with
                // labelled codes 0 to 2.
                HandleFlagsEnums(flagsEnumsDto, "AlarmControlData");
            }
        }

        /// <summary>
        /// Handle nac door alarm control enums.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorReadersAlarmControlModeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // One map with five entries, codes 0 to 4, serves both the in-reader and the
                // out-reader alarm control modes.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("NoAlarmControl") },
                    { (byte)1, _localizationSource.GetString("AlarmControlOn1stBadge") },
                    { (byte)2, _localizationSource.GetString("AlarmControlOn3rdBadge") },
                    { (byte)3, _localizationSource.GetString("AlarmAlways") },
                    { (byte)4, _localizationSource.GetString("AlarmControlViaRegion") }
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "InReadersAlarmControlMode",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                // The in-reader field is handled first. Afterwards only FieldName is switched on
                // the shared DTO.
                HandleFlagsEnums(flagsEnumsDto, "AlarmControlData");
                // FieldName is changed in place, so the out-reader field reuses the same
                // code-to-label map, section and FieldType. Giving the two fields different labels
                // would need a separate dictionary for each.
                flagsEnumsDto.FieldName = "OutReadersAlarmControlMode";
                HandleFlagsEnums(flagsEnumsDto, "AlarmControlData");
            }
        }

        /// <summary>
        /// To hanlde flags and enums for lift devices.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacLiftFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // This method delegates only to the lift flags handler for general options.
            HandleGeneralOptionLiftFlags(input, umsDevice, deviceConfig);
        }

        /// <summary>
        /// To handle timezone to trace the changed log.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        /// <param name="keyName"></param>
        private void HandleTimezone(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, string keyName)
        {
            // Unlike the map-building handlers, this one also needs stored ConfigData text,
            // because it parses both JSON documents itself. If the stored string is null or empty,
            // there is nothing to compare and the method returns.
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                // The incoming ConfigData is turned into text and parsed again, so both sides
                // become a JObject in the same way. This requires that ConfigData's ToString
                // produces JSON object text.
                JObject newJsonObj = JObject.Parse(input.ConfigData.ToString());
                JObject oldJsonObj = JObject.Parse(deviceConfig.ConfigData);
                // Both timezones handled here live under this one section. Only keyName changes
                // from call to call.
                string parentKey = "AccessOptionsData";
                // The property lookup runs on what Capitalize returns, for both documents alike,
                // so AccessOptionsData is matched in the form Capitalize leaves it.
                var newJson = Capitalize(newJsonObj).Properties().SingleOrDefault(p => p.Name == parentKey).Value;
                var oldJson = Capitalize(oldJsonObj).Properties().SingleOrDefault(p => p.Name == parentKey).Value;

                // Objects and arrays both pass these two outer tests. The inner test below admits
                // only objects, so an array section is never compared.
                if (newJson.Type == JTokenType.Object || newJson.Type == JTokenType.Array)
                {
                    if (oldJson.Type == JTokenType.Object || oldJson.Type == JTokenType.Array)
                    {
                        // The key must exist on both sides. If either document lacks keyName, no
                        // ChangeLog is made, even when the other side has a value.
                        if (newJson.Type == JTokenType.Object && oldJson.Type == JTokenType.Object
                            && newJson[keyName] != null && oldJson[keyName] != null)
                        {
                            // Value<int?> returns null for a JSON null. The next steps fold that
                            // null into 65535.
                            int? newTimezone = newJson[keyName].Value<int?>();
                            int? oldTimezone = oldJson[keyName].Value<int?>();
                            // A null becomes 65535, the value that the log shows with the Disabled
                            // label. Because null and 65535 count as equal, a change from null to
                            // 65535 logs nothing.
                            if (newTimezone == null)
                            {
                                newTimezone = 65535;
                            }
                            if (oldTimezone == null)
                            {
                                oldTimezone = 65535;
                            }

                            // Example: old null and new 7 become 65535 and 7. These differ, so a
                            // ChangeLog is written with Old set to the Disabled label and New set
                            // to 7.
                            if (newTimezone != oldTimezone)
                            {
                                // If _umsAuditInfo is null, the ChangeLog is skipped, but the
                                // AddExcludeProp call below still runs.
                                if (_umsAuditInfo != null)
                                {
                                    // The label is fetched once and used for whichever side holds
                                    // 65535.
                                    string disabled = _localizationSource.GetString("Disabled");

                                    // Field holds the raw key name, such as OverrideTimezone or
                                    // LowSecurityTimezone, not a localized label.
                                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                                    {
                                        Field = keyName,
                                        Old = oldTimezone == 65535 ? disabled : oldTimezone.ToString(),
                                        New = newTimezone == 65535 ? disabled : newTimezone.ToString(),
                                    });
                                }

                                // newJson.Parent is the AccessOptionsData property, and its Path
                                // is that name. The string passed is therefore, for example,
                                // AccessOptionsData OverrideTimezone, with a single space between
                                // the parts. It is registered only when the two values differ.
                                AddExcludeProp(newJson.Parent.Path + " " + keyName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// To handle card format.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleCardFormatEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Code 1 has no label in this map, so the labelled codes are 0 and 2 to 10. In
                // this class, only the 4DC door path calls this method.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("Wiegand27") },
                    { (byte)2, _localizationSource.GetString("Tecom27") },
                    { (byte)3, _localizationSource.GetString("K32") },
                    { (byte)4, _localizationSource.GetString("Wiegand26") },
                    { (byte)5, _localizationSource.GetString("IndalaAsc27") },
                    { (byte)6, _localizationSource.GetString("IndalaAsc26") },
                    { (byte)7, _localizationSource.GetString("Wiegand32") },
                    { (byte)8, _localizationSource.GetString("MagneticStripeTecom") },
                    { (byte)9, _localizationSource.GetString("MagneticStripeMidas") },
                    { (byte)10, _localizationSource.GetString("C36") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "CardFormat",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                // No section name is passed here, unlike the reader card format call, so
                // HandleFlagsEnums receives only the DTO.
                HandleFlagsEnums(flagsEnumsDto);
            }
        }

        /// <summary>
        /// To handle reader card format.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleReaderCardFormatEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Reader card format numbering differs from the 4DC map: Tecom27 is code 1 here
                // but code 2 there. The two maps cannot share a dictionary without changing how
                // stored values are labelled.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("CardFormatAutoOrNotAvailable") },
                    { (byte)1, _localizationSource.GetString("Tecom27") },
                    { (byte)2, _localizationSource.GetString("Wiegand26Bit") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "CardFormat",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                // Reader fields are looked up in the Readers section. The reader options, LED
                // options and Bus handlers pass the same section.
                HandleFlagsEnums(flagsEnumsDto, "Readers");
            }
        }


        /// <summary>
        /// To handle reader options.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleReaderOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Flag codes 0 to 3 are labelled. Code 1 uses the generic Enabled label rather
                // than a label specific to reader options.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("ReaderOptionDoorSide") },
                    { (byte)1, _localizationSource.GetString("Enabled") },
                    { (byte)2, _localizationSource.GetString("ReaderOptionLcdFitted") },
                    { (byte)3, _localizationSource.GetString("ReaderOptionEnableEgress") }
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ReaderOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, "Readers");
            }
        }

        /// <summary>
        /// To handle wieangd led options.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleReaderWiegandLedOptionsEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // All sixteen codes from 0 to 15 are labelled. Each resource key is the field name
                // followed by the code.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("WiegandLedOptions0") },
                    { (byte)1, _localizationSource.GetString("WiegandLedOptions1") },
                    { (byte)2, _localizationSource.GetString("WiegandLedOptions2") },
                    { (byte)3, _localizationSource.GetString("WiegandLedOptions3") },
                    { (byte)4, _localizationSource.GetString("WiegandLedOptions4") },
                    { (byte)5, _localizationSource.GetString("WiegandLedOptions5") },
                    { (byte)6, _localizationSource.GetString("WiegandLedOptions6") },
                    { (byte)7, _localizationSource.GetString("WiegandLedOptions7") },
                    { (byte)8, _localizationSource.GetString("WiegandLedOptions8") },
                    { (byte)9, _localizationSource.GetString("WiegandLedOptions9") },
                    { (byte)10, _localizationSource.GetString("WiegandLedOptions10") },
                    { (byte)11, _localizationSource.GetString("WiegandLedOptions11") },
                    { (byte)12, _localizationSource.GetString("WiegandLedOptions12") },
                    { (byte)13, _localizationSource.GetString("WiegandLedOptions13") },
                    { (byte)14, _localizationSource.GetString("WiegandLedOptions14") },
                    { (byte)15, _localizationSource.GetString("WiegandLedOptions15") }
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "WiegandLedOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto, "Readers");
            }
        }

        /// <summary>
        /// To handle reader location.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleReaderLocationBusAddressEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // The same four codes, 0 to 3, with the same labels also appear in the security
                // key location map and the NAC door hardware map. Only this reader field is named
                // Bus; the others are named BusAddress.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("None") },
                    { (byte)1, _localizationSource.GetString("Onboard") },
                    { (byte)2, _localizationSource.GetString("DGP") },
                    { (byte)3, _localizationSource.GetString("Ras") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "Bus",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                // Bus is the fourth reader field checked in the Readers section, after the
                // options, LED and card format fields.
                HandleFlagsEnums(flagsEnumsDto, "Readers");
            }
        }

        /// <summary>
        /// To Handle local interlocks for nac door.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorInterlocksFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // The interlock labels are plain numbers, not localized strings.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>();
                for (byte i = 0; i < 8; i++)
                {
                    // Each code i is shown as i + 1, so code 0 reads 1 and code 7 reads 8. The
                    // loop adds exactly eight entries, codes 0 to 7.
                    flagsEnums.Add(i, $"{i + 1}");
                }
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "LocalInterlocks",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                // Local interlocks are read from HardwareOptionsData, the same section used by the
                // bus address handler.
                HandleFlagsEnums(flagsEnumsDto, "HardwareOptionsData");
            }
        }

        /// <summary>
        /// To handle access options flags for nac door.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorAccessOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Door access options are labelled for codes 0 to 11 and 16 to 24. Codes 12 to 15
                // have no entry.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("CardAdPinForInReader") },
                    { (byte)1, _localizationSource.GetString("CardAdPinForOutReader") },
                    { (byte)2, _localizationSource.GetString("InhitbitPinForInReader") },
                    { (byte)3, _localizationSource.GetString("InhitbitPinForOutReader") },
                    { (byte)4, _localizationSource.GetString("InhibitOffSiteUsersForInReader") },
                    { (byte)5, _localizationSource.GetString("InhibitOffSiteUsersForOutReader") },
                    { (byte)6, _localizationSource.GetString("DualCustoryForInReader") },
                    { (byte)7, _localizationSource.GetString("DualCustoryForOutReader") },
                    { (byte)8, _localizationSource.GetString("DualCustodyBothUsersEnterRegion") },
                    { (byte)9, _localizationSource.GetString("TwoBadgeUnlock1BadgeRelock") },
                    { (byte)10, _localizationSource.GetString("OutReaderAccessWhenTzInvalid") },
                    { (byte)11, _localizationSource.GetString("Screensaver") },
                    { (byte)16, _localizationSource.GetString("DoorUnlockedUntilDoorOpens") },
                    { (byte)17, _localizationSource.GetString("OverrideAfterEntry") },
                    { (byte)18, _localizationSource.GetString("ReportUnsecureSecure") },
                    { (byte)19, _localizationSource.GetString("ReportOpenClose") },
                    { (byte)20, _localizationSource.GetString("ReportForcedDoor") },
                    { (byte)21, _localizationSource.GetString("ReportDOTL") },
                    { (byte)22, _localizationSource.GetString("TimeAndAttendanceReader") },
                    { (byte)23, _localizationSource.GetString("DisableDuress") },
                    { (byte)24, _localizationSource.GetString("ReportLockedInsteadOfSecured") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "AccessOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                // Door and lift access options are both read from AccessOptionsData, the section
                // whose timezone keys HandleTimezone compares directly.
                HandleFlagsEnums(flagsEnumsDto, "AccessOptionsData");
            }
        }

        /// <summary>
        /// To handle access options flags for nac lift.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacLiftAccessOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // The lift map keeps codes 0, 2 and 6, with the same labels the door map gives
                // them.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("CardAdPinForInReader") },
                    { (byte)2, _localizationSource.GetString("InhitbitPinForInReader") },
                    { (byte)6, _localizationSource.GetString("DualCustoryForInReader") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "AccessOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto, "AccessOptionsData");
            }
        }

        /// <summary>
        /// To handle general options on the basis of security key location.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleGeneralOptionSecurityKeyLocationBusAddressEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // These codes and labels are the same ones used for the reader Bus field and the
                // NAC door hardware entries.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("None") },
                    { (byte)1, _localizationSource.GetString("Onboard") },
                    { (byte)2, _localizationSource.GetString("DGP") },
                    { (byte)3, _localizationSource.GetString("Ras") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "BusAddress",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                // A pair of names, GeneralOptionsData and SecurityKeyLocation, is passed instead
                // of a single section name. The BusAddress field is tied to that entry.
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("GeneralOptionsData", "SecurityKeyLocation"));
            }
        }

        /// <summary>
        /// To handle the nac door hardware options on the basis of bus address.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleNacDoorBusAddressEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("None") },
                    { (byte)1, _localizationSource.GetString("Onboard") },
                    { (byte)2, _localizationSource.GetString("DGP") },
                    { (byte)3, _localizationSource.GetString("Ras") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "BusAddress",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                // One DTO and one map serve all eleven hardware entries. Only the second name of
                // the pair changes from call to call, so each relay and input gets its own
                // BusAddress check.
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "LockRelay1"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "LockRelay2"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "DoorInput1"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "DoorInput2"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "ForceRelay"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "WarningRelay"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "DotlRelay"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "EgressInput"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "ExternalInterlockInput1"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "ExternalInterlockInput2"));
                HandleFlagsEnums(flagsEnumsDto, new Tuple<string, string>("HardwareOptionsData", "ExternalInterlockInput3"));
            }
        }

        /// <summary>
        /// To handle lift flags in general options tab.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="umsDevice"></param>
        /// <param name="deviceConfig"></param>
        private void HandleGeneralOptionLiftFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Two lift flags, codes 0 and 1, are labelled.
                Dictionary<byte, string> flagsEnums = new Dictionary<byte, string>()
                {
                    { (byte)0, _localizationSource.GetString("InputsReportAsFloors") },
                    { (byte)1, _localizationSource.GetString("WaitForFloorSelection") },
                };
                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "LiftFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                // Lift flags are read using the single section name GeneralOptionsData. The
                // security key location entry in the same section is reached with a pair of names
                // instead.
                HandleFlagsEnums(flagsEnumsDto, "GeneralOptionsData");
            }
        }
    }
}
