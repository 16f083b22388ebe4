/*
 * Turns numeric device settings into readable audit text for door, input, lift, region and network
 * access controller (NAC) configuration. Most handlers follow one pattern. They build a byte-keyed
 * table of localized labels and wrap it in a FlagsEnumsDto with the old device, its config, the
 * edited input and a field name. They then pass it to HandleFlagsEnums, sometimes naming a section
 * such as "HardwareOptionsData" or "AdvancedOptionsData". FLAGS tables label separate option
 * numbers, while ENUMS tables label the values of a single choice. The 4DC door handlers instead
 * describe a bit range inside one byte of "DoorOptions" and pass it to HandleEnumsInByteBits. The
 * public Handle*FlagsAndEnums methods run their sub-handlers in a fixed order.
 */
using Abp.Dependency;
using Abp.Localization;
using Abp.Localization.Sources;
using Abp.Runtime.Session;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.Auditing
{
    public partial class AuditHelper 
    {
        /// <summary>
        /// Labels the OverrideReportingOptions field as a FLAGS field with five option numbers, 0
        /// to 4.
        /// </summary>
        private void HandleOverrideReportingOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // Every guarded handler in this class skips all work when the stored device, its
            // config or the incoming ConfigData is null. Input itself must not be null, because
            // ConfigData is read from it before any other check.
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Keys are option numbers and values are localized display names. A number with no
                // entry has no label in this table.
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("OverrideAfterEntry") },
                    { 1, _localizationSource.GetString("ReportDOTL") },
                    { 2, _localizationSource.GetString("ReportForcedDoor") },
                    { 3, _localizationSource.GetString("ReportOpenClose") },
                    { 4, _localizationSource.GetString("ReportUnsecureSecure") },
                };

                // FieldName is the config field that HandleFlagsEnums compares between the old
                // config and the input. FieldType tells it to treat the table as flags rather than
                // as a single enum value.
                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "OverrideReportingOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                // Called with one argument, so no section name is passed, unlike the LockType and
                // NAC advanced handlers.
                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// ShuntType is an ENUMS field: one value from 0 to 3 is chosen, from NoShunting up to
        /// AutoShuntingAndDOTL.
        /// </summary>
        private void HandleShuntTypeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("NoShunting") },
                    { 1, _localizationSource.GetString("InputShunting") },
                    { 2, _localizationSource.GetString("InputShuntingAndDOTL") },
                    { 3, _localizationSource.GetString("AutoShuntingAndDOTL") },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ShuntType",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// DoorType uses the same two labels as LockType, Strike for 0 and Maglock for 1, and it
        /// passes no section name.
        /// </summary>
        private void HandleDoorTypeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Strike") },
                    { 1, _localizationSource.GetString("Maglock") },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "DoorType",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// Same Strike/Maglock table as DoorType, but for the LockType field.
        /// </summary>
        private void HandleLockTypeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Strike") },
                    { 1, _localizationSource.GetString("Maglock") },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "LockType",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS,
                 };

                // Passing "HardwareOptionsData" names the section in which HandleFlagsEnums
                // handles LockType, so the field is not read from the same place as DoorType.
                HandleFlagsEnums(flagsEnumDto, "HardwareOptionsData");
            }
        }
        /// <summary>
        /// Two option numbers are labelled for ShuntEgressOptions: 0 cancels the shunt when the
        /// door secures, and 1 enables egress reporting.
        /// </summary>
        private void HandleShuntAndEgressOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("CancelShuntWhenDoorSecures") },
                    { 1, _localizationSource.GetString("EgressReporting") },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ShuntEgressOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// The table is written under the field name "ReaderAlarmControl" as an ENUMS field with
        /// values 0 and 1.
        /// </summary>
        private void HandleReadeAlarmControlEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("NoAlarmControl") },
                    { 1, _localizationSource.GetString("AlarmControlOn1stBadge") },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ReaderAlarmControl",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// AlarmControlOptions has just one labelled option number, 0 (DeniedIfAreaSecured). Any
        /// other set number has no label here.
        /// </summary>
        private void HandleAlarmControlOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("DeniedIfAreaSecured") },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "AlarmControlOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// Labels the 4DC DoorOptions field as flags. The numbers are sparse, from 4 to 48 with
        /// gaps such as 8–12, 16–17, 32–35 and 47. Those gaps and 0–3 get no label from this table.
        /// </summary>
        private void Handle4DCDoorOptionFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // The keys reach 48, which still fits the byte key type. Each key labels one door
                // option, with separate entries for the In and Out reader where both exist, such
                // as 20 and 4 for CardAdPin.
                var flagsEnums = new Dictionary<byte, string>
                {
                {4, _localizationSource.GetString("CardAdPinForInReader")},
                {5, _localizationSource.GetString("DisablePinOnlyForInReader")},
                {6, _localizationSource.GetString("DualCustoryForInReader")},
                {7, _localizationSource.GetString("InhibitDoorIfAreaSecureForInReader")},
                {13, _localizationSource.GetString("DoorInputHoldsDoorUnlocked")},
                {14, _localizationSource.GetString("EgressInhibitedIfAreaSecureForInReader")},
                {15, _localizationSource.GetString("InhibitOverrideUntilUserEnters")},
                {18, _localizationSource.GetString("TimeAndAttendanceReader")},
                {19, _localizationSource.GetString("EgressInhibitedIfAreaSecureForOutReader")},
                {20, _localizationSource.GetString("CardAdPinForOutReader")},
                {21, _localizationSource.GetString("DisablePinOnlyForOutReader")},
                {22, _localizationSource.GetString("DualCustoryForOutReader")},
                {23, _localizationSource.GetString("InhibitDoorIfAreaSecureForOutReader")},
                {24, _localizationSource.GetString("ReportEgress")},
                {25, _localizationSource.GetString("ReportOpenClose")},
                {26, _localizationSource.GetString("EnableEgressOnRasA1_4")},
                {27, _localizationSource.GetString("EnableEgressOnRasB5_8")},
                {28, _localizationSource.GetString("LcdFittedToRasA1_4")},
                {29, _localizationSource.GetString("LcdFittedToRasB5_8")},
                {30, _localizationSource.GetString("ReportForcedDoor")},
                {31, _localizationSource.GetString("ReportDOTL")},
                {36, _localizationSource.GetString("InhibitOffSiteUsersForInReader")},
                {37, _localizationSource.GetString("InhibitOffSiteUsersForOutReader")},
                {38, _localizationSource.GetString("DisableDuress")},
                {39, _localizationSource.GetString("PulsedLockUnlockRelays")},
                {40, _localizationSource.GetString("DoorUnlockedUntilDoorOpens")},
                {41, _localizationSource.GetString("ShuntUntilDoorCloses")},
                {42, _localizationSource.GetString("Monitor2ndDoorInput")},
                {43, _localizationSource.GetString("CancelShuntWhenDoorSecures")},
                {44, _localizationSource.GetString("Uses2RelaysUnlockLock")},
                {45, _localizationSource.GetString("ReportUnsecureSecure")},
                {46, _localizationSource.GetString("MapSecuredAccessedToLockedUnlocked")},
                {48, _localizationSource.GetString("TwoBadgeUnlock1BadgeRelock")}
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "DoorOptions",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// Decodes bits 0–1 of byte 0 of DoorOptions as the anti-passback mode. Two bits give four
        /// values, and all four are labelled. Unlike the guarded handlers, it builds and passes its
        /// DTO without checking umsDevice, deviceConfig or input.ConfigData.
        /// </summary>
        private void Handle4DCDoorOption1AntiPassbackEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("AntiPassbackDisabled") },
                    { 1, _localizationSource.GetString("SoftAntiPassback") },
                    { 2, _localizationSource.GetString("HardAntiPassback") },
                    { 3, _localizationSource.GetString("TimedHardAntiPassback") },
                };

            var flagsEnumDto = new FlagsEnumsDto()
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "DoorOptions",
                FlagsEnums = flagsEnums
            };
            // The EndBit comments mark both ends of the range as inclusive, so 0..1 is two bits
            // wide. The FieldType of the inner DTO is left at its default, because this path uses
            // ByteIndex and the bit range.
            var model = new EnumsInByteBitsDto()
            {
                FlagsOrEnumsDto = flagsEnumDto,
                ByteIndex = 0,
                StartBit = 0, //inclusive
                EndBit = 1 //inclusive
            };
            HandleEnumsInByteBits(model);
        }
        /// <summary>
        /// Decodes bits 0–1 of byte 1 of DoorOptions as the shunt mode, using the same four labels
        /// as HandleShuntTypeEnums. Bits 2–4 of the same byte are read by the alarm-option handler,
        /// so the two ranges must not overlap.
        /// </summary>
        private void Handle4DCDoorOption2ShuntEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("NoShunting") },
                    { 1, _localizationSource.GetString("InputShunting") },
                    { 2, _localizationSource.GetString("InputShuntingAndDOTL") },
                    { 3, _localizationSource.GetString("AutoShuntingAndDOTL") },
                };

            var flagsEnumDto = new FlagsEnumsDto()
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "DoorOptions",
                FlagsEnums = flagsEnums
            };
            // For example, if byte 1 is 0x0E (binary 00001110), bits 0–1 taken as a number are 10,
            // which is 2, labelled InputShuntingAndDOTL.
            var model = new EnumsInByteBitsDto()
            {
                FlagsOrEnumsDto = flagsEnumDto,
                ByteIndex = 1,
                StartBit = 0, //inclusive
                EndBit = 1 //inclusive
            };
            HandleEnumsInByteBits(model);
        }
        /// <summary>
        /// Decodes bits 2–4 of byte 1 of DoorOptions as the alarm-control mode. Three bits can hold
        /// the values 0–7, but only 0–4 are labelled.
        /// </summary>
        private void Handle4DCDoorOption2AlarmOptionEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("NoAlarmControl") },
                    { 1, _localizationSource.GetString("AlarmControlOn1stBadge") },
                    { 2, _localizationSource.GetString("AlarmControlOn3rdBadge") },
                    { 3, _localizationSource.GetString("AlarmControlWithBtnInt") },
                    { 4, _localizationSource.GetString("AlarmAlways") },
                };

            var flagsEnumDto = new FlagsEnumsDto()
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "DoorOptions",
                FlagsEnums = flagsEnums
            };
            // With the same byte 0x0E, bits 2–4 are 011, which is 3, labelled
            // AlarmControlWithBtnInt.
            var model = new EnumsInByteBitsDto()
            {
                FlagsOrEnumsDto = flagsEnumDto,
                ByteIndex = 1,
                StartBit = 2, //inclusive
                EndBit = 4 //inclusive
            };
            HandleEnumsInByteBits(model);
        }
        /// <summary>
        /// Decodes bits 0–1 of byte 2 of DoorOptions as the egress mode. Values 0–2 are labelled
        /// and 3 is not.
        /// </summary>
        private void Handle4DCDoorOption3EgressEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("EgressTimed") },
                    { 1, _localizationSource.GetString("EgressHeld") },
                    { 2, _localizationSource.GetString("EgressShuntsOnly") },
                };

            var flagsEnumDto = new FlagsEnumsDto()
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "DoorOptions",
                FlagsEnums = flagsEnums
            };
            // Byte 3 of DoorOptions is not decoded by any bit-range handler here. The next one
            // reads byte 4.
            var model = new EnumsInByteBitsDto()
            {
                FlagsOrEnumsDto = flagsEnumDto,
                ByteIndex = 2,
                StartBit = 0, //inclusive
                EndBit = 1 //inclusive
            };
            HandleEnumsInByteBits(model);
        }
        /// <summary>
        /// Decodes bits 0–2 of byte 4 of DoorOptions as the reader LED mode. Three bits allow
        /// values 0–7, and labels exist for 0–6, ending with NoLeds.
        /// </summary>
        private void Handle4DCDoorOption5LedEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("LedOnWhenDoorLocked") },
                    { 1, _localizationSource.GetString("LedOnWhenDoorUnlocked") },
                    { 2, _localizationSource.GetString("LedOnWhenAreaSecured") },
                    { 3, _localizationSource.GetString("LedOnWhenAreaAccessed") },
                    { 4, _localizationSource.GetString("TwoLedAccessSecure") },
                    { 5, _localizationSource.GetString("TwoLedValidVoid") },
                    { 6, _localizationSource.GetString("NoLeds") },
                };
            var flagsEnumDto = new FlagsEnumsDto()
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "DoorOptions",
                FlagsEnums = flagsEnums
            };
            // A range of 0..2 inclusive is three bits wide. For example, binary 101 is 5, labelled
            // TwoLedValidVoid.
            var model = new EnumsInByteBitsDto()
            {
                FlagsOrEnumsDto = flagsEnumDto,
                ByteIndex = 4,
                StartBit = 0, //inclusive
                EndBit = 2 //inclusive
            };
            HandleEnumsInByteBits(model);
        }
        /// <summary>
        /// Labels a 16-input flags field whose name the caller supplies, so the same table serves
        /// any hardware-input field of a 4DC door.
        /// </summary>
        private void Handle4DCDoorHardwareInputFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, string fieldName)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>();

                // Keys run from 0 to 15 and labels are numbered from 1. For example, i = 0 gives
                // the localized "Input" word followed by " 1". The bound of 16 keeps the byte
                // counter well within range.
                for (byte i = 0; i < 16; i++)
                {
                    flagsEnums.Add(i, $"{_localizationSource.GetString("Input")} {i + 1}");
                }

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = fieldName,
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// LiftFlags has three labelled options, 0 to 2, covering floor reporting, landing
        /// monitoring and waiting for floor selection.
        /// </summary>
        private void Handle4DCLiftFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("InputsReportAsFloors") },
                    { 1, _localizationSource.GetString("MonitorHighLevelFloorLanding") },
                    { 2, _localizationSource.GetString("WaitForFloorSelection") },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "LiftFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// Runs the InputFlags flags first, then the CommsMessage contact-ID enum, for the same
        /// device and input.
        /// </summary>
        public void HandleInputFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            HandleInputFlags(input, umsDevice, deviceConfig);
            HandleInputContactIdEnums(input, umsDevice, deviceConfig);
        }
        /// <summary>
        /// InputFlags labels option numbers 0–15 and 20–24. Numbers 16–19 are absent from the
        /// table.
        /// </summary>
        public void HandleInputFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>();
                flagsEnums.Add(0, _localizationSource.GetString("CameraEvent"));
                flagsEnums.Add(1, _localizationSource.GetString("EventFlag2SecureAlarm"));
                flagsEnums.Add(2, _localizationSource.GetString("EventFlag3SecureAlarm"));
                flagsEnums.Add(3, _localizationSource.GetString("EventFlag4SecureAlarm"));
                flagsEnums.Add(4, _localizationSource.GetString("EventFlag5SecureAlarm"));
                flagsEnums.Add(5, _localizationSource.GetString("EventFlag6SecureAlarm"));
                flagsEnums.Add(6, _localizationSource.GetString("EventFlag7SecureAlarm"));
                flagsEnums.Add(7, _localizationSource.GetString("EventFlag8_24HourAlarm"));
                flagsEnums.Add(8, _localizationSource.GetString("EventFlag9SecureAlarm"));
                flagsEnums.Add(9, _localizationSource.GetString("EventFlag10SecureAlarm"));
                flagsEnums.Add(10, _localizationSource.GetString("EventFlag11SecureAlarm"));
                flagsEnums.Add(11, _localizationSource.GetString("SelectedEventActiveOnUnsealed"));
                flagsEnums.Add(12, _localizationSource.GetString("EventFlag13SecureAlarm"));
                flagsEnums.Add(13, _localizationSource.GetString("ConsoleWarning"));
                flagsEnums.Add(14, _localizationSource.GetString("SirenEvent"));
                flagsEnums.Add(15, _localizationSource.GetString("MakeAllEvents24Hours"));
                // Option numbers jump from 15 to 20 here. Entries 20–22 are the second event flag
                // for open, isolate and alarm.
                flagsEnums.Add(20, _localizationSource.GetString("SecondEventFlagForOpen"));
                flagsEnums.Add(21, _localizationSource.GetString("SecondEventFlagForIsolate"));
                flagsEnums.Add(22, _localizationSource.GetString("SecondEventFlagForAlarm"));
                flagsEnums.Add(23, _localizationSource.GetString("BypassInStayMode"));
                flagsEnums.Add(24, _localizationSource.GetString("PrintInputWhenUnsealed"));

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "InputFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// Builds the CommsMessage enum from localized contact-ID texts with keys CID100–CID206 and
        /// CID700–CID710. The keys are renumbered densely, so the enum value is a position in that
        /// list, not the CID number.
        /// </summary>
        private void HandleInputContactIdEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>();
                byte j = 0;
                // The loop uses a byte counter. It stops when i reaches 207, well below the byte
                // limit, so the counter cannot wrap.
                for (byte i = 100; i <= 206; i++)
                {
                    // A text that contains "[" is skipped and does not use up an index. GetString
                    // is called once for this check and again for the value.
                    if (_localizationSource.GetString($"CID{i}").Contains("["))
                    {
                        continue;
                    }
                    // j counts only the kept texts. For example, if CID100 and CID102 are kept but
                    // CID101 is skipped, CID100 gets 0 and CID102 gets 1.
                    flagsEnums.Add(j, _localizationSource.GetString($"CID{i}"));
                    j++;
                }
                // j carries on from the first loop, so CID700 onward follow straight after the
                // last kept CID1xx entry. At most 118 entries are possible, so the byte j cannot
                // overflow.
                for (int i = 700; i <= 710; i++)
                {
                    if (_localizationSource.GetString($"CID{i}").Contains("["))
                    {
                        continue;
                    }
                    flagsEnums.Add(j, _localizationSource.GetString($"CID{i}"));
                    j++;
                }

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "CommsMessage",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS,
                 };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        /// <summary>
        /// Maps a bus address code to its localized name: 0 None, 1 Onboard, 2 DGP, 3 Ras.
        /// </summary>
        public string HandleBusAddressEnum(byte busAddress)
        {
            var flagsEnums = new Dictionary<byte, string>();
            flagsEnums.Add(0, _localizationSource.GetString("None"));
            flagsEnums.Add(1, _localizationSource.GetString("Onboard"));
            flagsEnums.Add(2, _localizationSource.GetString("DGP"));
            flagsEnums.Add(3, _localizationSource.GetString("Ras"));
            // An unknown code, or a null label, gives an empty string rather than null.
            return flagsEnums.TryGetValue(busAddress, out var name) ? name ?? "" : "";
        }
        /// <summary>
        /// Maps a bus format code to a fixed, unlocalized name. Codes other than 0–3 give an empty
        /// string.
        /// </summary>
        public string HandleNacBusFormatEnum(byte busFormat)
        {
            var flagsEnums = new Dictionary<byte, string>();
            flagsEnums.Add(0, "Tecom");
            flagsEnums.Add(1, "OSDP");
            flagsEnums.Add(2, "Aperio");
            flagsEnums.Add(3, "Sallis");
            return flagsEnums.TryGetValue(busFormat, out var name) ? name ?? "" : "";
        }
        /// <summary>
        /// Formats the nested object stored under fieldName as ", Name:[...]". BusAddress is
        /// translated through HandleBusAddressEnum, while SubAddress and DeviceNumber are printed
        /// as stored.
        /// </summary>
        public string HandleNacOutput(JObject content, string fieldName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (content[fieldName] != null)
            {
                var TamperType = content[fieldName];
                // Each part is added only if its key exists. With BusAddress 1, SubAddress 2 and
                // DeviceNumber 3 under "TamperRelay", the result is ", TamperRelay:[BusAddress "
                // plus the Onboard label plus ", SubAddress 2, DeviceNumber 3]".
                if (TamperType["BusAddress"] != null)
                {
                    // The value is converted to a byte before lookup, so codes outside 0–3 print
                    // as "BusAddress " with an empty name.
                    sb.Append($"BusAddress {HandleBusAddressEnum(TamperType["BusAddress"].Value<byte>())}, ");
                }
                if (TamperType["SubAddress"] != null)
                {
                    sb.Append($"SubAddress {TamperType["SubAddress"]}, ");
                }
                if (TamperType["DeviceNumber"] != null)
                {
                    sb.Append($"DeviceNumber {TamperType["DeviceNumber"]}");
                }
                // The prefix and brackets are added only when at least one part was written.
                if (sb.Length > 0)
                {
                    return $", {fieldName}:[{sb}]";
                }
            }
            // This is reached when the field is missing or has none of the three keys. The
            // StringBuilder is then empty, so the result is "".
            return sb.ToString();
        }
        /// <summary>
        /// Turns a region flags byte into a text of its set options. Labels exist for option
        /// numbers 0–5, so the top two bits of the byte have no label here.
        /// </summary>
        public string HandleRegionFlags(byte regionFlags)
        {

            var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("EnableHighSecurityUsers") },
                    { 1, _localizationSource.GetString("AlarmControlByRegion") },
                    { 2, _localizationSource.GetString("DelayeArmingWhenRegionCountIs0") },
                    { 3, _localizationSource.GetString("ReleaseUsersFromRegionOnTimezoneStart") },
                    { 4, _localizationSource.GetString("ReleaseUsersFromRegionOnTimezoneEnd") },
                    { 5, _localizationSource.GetString("DenyAccessWhenHighLimitReached") },
                };

            // A null from BuildFlagString becomes an empty string, so callers always get a string
            // back.
            return BuildFlagString(flagsEnums, regionFlags) ?? "";
        }
        /// <summary>
        /// Logs a DGP model change from the stored device's model to the input's model. Only
        /// umsDevice and input.ConfigData are checked, since no DeviceConfig is used.
        /// </summary>
        public void HandleDgpModelEnums(CreateOrEditDeviceDto input, Device umsDevice)
        {
            if (umsDevice != null && input.ConfigData != null)
            {
                // Model codes are sparse: 7, 14 and 15–18. Each label joins a fixed product code
                // with localized words such as NAC, Door and WiegandInterface.
                var enums = new Dictionary<byte, string>
                {
                    { 7, "TS1066 - " +  _localizationSource.GetString("NAC") },
                    { 14, "TS1067 - " + _localizationSource.GetString("NAC") + " with " + _localizationSource.GetString("WiegandInterface") },
                    { 15, "TS1066-4 - 4-" + _localizationSource.GetString("Door") + " " + _localizationSource.GetString("NAC") },
                    { 16, "TS1066-2 - 2-" + _localizationSource.GetString("Door") + " " + _localizationSource.GetString("NAC") },
                    { 17, $"TS1067-4 - 4-{_localizationSource.GetString("Door")} {_localizationSource.GetString("NAC")} with {_localizationSource.GetString("WiegandInterface")}" },
                    { 18, $"TS1067-2 - 2-{_localizationSource.GetString("Door")} {_localizationSource.GetString("NAC")} with {_localizationSource.GetString("WiegandInterface")}" },
                };
                // The old value comes from umsDevice.Model and the new one from input.Model. The
                // log entry is named "Model".
                AddEnumsChangesLog(enums, umsDevice.Model, input.Model, "Model");
                // After the model change is logged, "CommonDgpOptions Model" is registered through
                // AddExcludeProp.
                AddExcludeProp("CommonDgpOptions Model");
            }
        }
        /// <summary>
        /// Handles the NAC sections in a fixed order: mode first, then options, then advanced
        /// options.
        /// </summary>
        public void HandleNacFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            HandleNacModeEnums(input, umsDevice, deviceConfig);
            HandleNacOptionsFlagsAndEnums(input, umsDevice, deviceConfig);
            HandleNacAdvancedOptionFlagsAndsEnums(input, umsDevice, deviceConfig);
        }
        /// <summary>
        /// Runs transformer size, battery size and the advanced flags, each against the
        /// "AdvancedOptionsData" section.
        /// </summary>
        private void HandleNacAdvancedOptionFlagsAndsEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            HandleNacAdvancedTransformerSizeEnum(input, umsDevice, deviceConfig);
            HandleNacAdvancedBatterySizeEnum(input, umsDevice, deviceConfig);
            HandleNacAdvancedOptionsFlags(input, umsDevice, deviceConfig);
        }
        /// <summary>
        /// TransformerSize is an ENUMS field with two labelled values: 0 is the small 50 VA unit
        /// and 1 the larger one.
        /// </summary>
        private void HandleNacAdvancedTransformerSizeEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // The "?? """ after each lookup makes sure no label in the table is null.
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Small50VA") ?? "" },
                    { 1, _localizationSource.GetString("Large50VA+") ?? "" },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "TransformerSize",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS,
                 };

                // The "AdvancedOptionsData" section name is shared with BatterySize and Options,
                // so all three are handled under the same section.
                HandleFlagsEnums(flagsEnumDto, "AdvancedOptionsData");
            }
        }
        /// <summary>
        /// BatterySize has six labelled values. Values 0–1 name battery sizes and 2–5 name maximum
        /// charge rates.
        /// </summary>
        private void HandleNacAdvancedBatterySizeEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("Small7AH") ?? "" },
                    { 1, _localizationSource.GetString("Large12AH") ?? "" },
                    { 2, _localizationSource.GetString("MaxChargeRate347mA") ?? "" },
                    { 3, _localizationSource.GetString("MaxChargeRate550mA") ?? "" },
                    { 4, _localizationSource.GetString("MaxChargeRate847mA") ?? "" },
                    { 5, _localizationSource.GetString("MaxChargeRate1199mA") ?? "" },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "BatterySize",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS,
                 };

                HandleFlagsEnums(flagsEnumDto, "AdvancedOptionsData");
            }
        }
        /// <summary>
        /// The advanced Options flags label only option number 0, arming by entering three times
        /// after a PIN.
        /// </summary>
        private void HandleNacAdvancedOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("ArmByEnter3TimesAfterPIN") ?? "" },
                };

                var flagsEnumDto = new FlagsEnumsDto() {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "Options",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS,
                 };

                HandleFlagsEnums(flagsEnumDto, "AdvancedOptionsData");
            }
        }
        /// <summary>
        /// Runs the NAC option handlers in a fixed order: end-of-line resistor, controller flags,
        /// three relay bus fields, two bus formats, two bus baud rates, then siren and duress
        /// modes.
        /// </summary>
        private void HandleNacOptionsFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            HandleNacOptionsEolResistorEnum(input, umsDevice, deviceConfig);
            HandleNacControllerOptionsFlags(input, umsDevice, deviceConfig);
            // One relay-bus handler is reused for the TamperRelay, MainFail and LowBattery fields
            // by passing each field name in turn.
            HandleNacRelayBusEnum(input, umsDevice, deviceConfig, "TamperRelay");
            HandleNacRelayBusEnum(input, umsDevice, deviceConfig, "MainFail");
            HandleNacRelayBusEnum(input, umsDevice, deviceConfig, "LowBattery");
            // This call takes the device, config and field name. It is a different overload from
            // the byte-based HandleNacBusFormatEnum, which only maps a code to a name.
            HandleNacBusFormatEnum(input, umsDevice, deviceConfig, "Bus1Format");
            HandleNacBusFormatEnum(input, umsDevice, deviceConfig, "Bus2Format");
            HandleNacBusBaudEnum(input, umsDevice, deviceConfig, "Bus1Baud");
            HandleNacBusBaudEnum(input, umsDevice, deviceConfig, "Bus2Baud");
            HandleNacSirenModeEnum(input, umsDevice, deviceConfig);
            HandleNacDuressModeEnum(input, umsDevice, deviceConfig);
        }
    }
}
