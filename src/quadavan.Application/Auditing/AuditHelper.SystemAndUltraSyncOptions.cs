/*
 * Turns the numeric system-option and UltraSync-option values of a controller configuration into
 * labelled field audit entries. Each public entry point copies the request's ConfigData into a
 * fresh CreateOrEditDeviceDto. That one object is shared by every helper it calls. Each helper
 * pairs a field name with a byte-keyed table of localized or fixed labels and passes both to
 * HandleFlagsEnums in a FlagsEnumsDto. The DTO is marked ENUMS for a single value or FLAGS for a
 * flag set, and some calls add a parent key naming a nested object. The UltraSync path first picks
 * the Discovery (plus) tables or the older ones, using the stored config JSON, the panel model and
 * the cached firmware version. ExcludeFields then passes the names of absent nested filter objects
 * to AddExcludeProp.
 */
using Abp.Auditing;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Localization;
using Abp.Localization.Sources;
using Abp.Runtime.Session;
using Castle.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Text.Json;
using quadavan.Authorization.Accounts.Dto;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Services;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public partial class AuditHelper
    {
        /// <summary>
        /// Logs a single field change with an empty old value and the label of the new value as the
        /// new one. For example, flags {3: "Night"} with newFlags 3 calls
        /// AddFieldAuditLog(flagsName, "", "Night"), while newFlags 4 or null logs nothing. The
        /// long is cast to int before the lookup.
        /// </summary>
        public void AddEnumsChangesLog(Dictionary<int, string> flags, long? newFlags, string flagsName)
        {

            // Both tests are needed: casting a null long? to int throws, and the dictionary
            // indexer throws for a key it does not hold.
            if (newFlags != null && flags.ContainsKey((int)newFlags))
            {
                AddFieldAuditLog(flagsName, "", flags[(int)newFlags]);
            }
        }

        /// <summary>
        /// Entry point for the system-option fields of a controller config. The helpers take a
        /// CreateOrEditDeviceDto, so one is built holding only the request's ConfigData and is
        /// shared by every call. Each helper checks umsDevice, deviceConfig and ConfigData for null
        /// itself and does nothing when any is missing.
        /// </summary>
        public void HandleSystemOptionsFlagsAndEnums(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            CreateOrEditDeviceDto deviceInput = new CreateOrEditDeviceDto();
            deviceInput.ConfigData = input.ConfigData;

            HandleSystemOptionsEolResistorEnum(input, umsDevice, deviceConfig, deviceInput);
            HandleSystemOptionsTestModeEnum(input, umsDevice, deviceConfig, deviceInput);
            // Called twice with the same value table: true audits InternalSirenMode, false audits
            // ExternalSirenMode.
            HandleSystemOptionsSirenModeEnum(input, umsDevice, deviceConfig, deviceInput, true);
            HandleSystemOptionsSirenModeEnum(input, umsDevice, deviceConfig, deviceInput, false);

            // System options are the one flag set on this path; the four calls above each audit a
            // single-value enum.
            HandleSystemOptionsFlags(input, umsDevice, deviceConfig, deviceInput);

            // Battery charge limit is logged only for the Discovery panel at firmware version 200 or above.
            // The version comes from the cached device info, looked up by a controller UID built
            // from the device Id.
            if (umsDevice.Model.HasValue && umsDevice.Model.Value == (byte) PanelModel.Discovery)
            {
                // Unlike the UltraSync path, which reads umsDevice.DeviceUid, this builds the key
                // from DeviceType.Controller, a zero and the Id.
                var UmsDeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, umsDevice.Id);
                var dbDeviceInfo = CachedManager.Instance.GetDbDeviceInfo(UmsDeviceUid);
                // A version of exactly 200 qualifies; 199 skips the call, so BatteryChargeLimit is
                // not audited at all.
                if (dbDeviceInfo.VersionNumber >= 200)
                {
                    HandleSystemOptionsBatteryChargeLimitEnum(input, umsDevice, deviceConfig, deviceInput);
                }
            }
        }

        /// <summary>
        /// Audits BatteryChargeLimit as one of three values, keys 0 to 2. Its labels are fixed
        /// current ratings, not localized strings, so they read the same in every language.
        /// </summary>
        private void HandleSystemOptionsBatteryChargeLimitEnum(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto deviceInput)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var chargeLimit = new Dictionary<byte, string>
            {
                { 0, "350mA" },
                { 1, "550mA" },
                { 2, "850mA"}
            };

                var flagsEnumsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = deviceInput,
                    FieldName = "BatteryChargeLimit",
                    FlagsEnums = chargeLimit,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsEnumsToBeBuilt);
            }
        }

        /// <summary>
        /// Both siren fields share one two-entry table, keys 0 and 1, so a change to its labels
        /// applies to the internal and the external siren alike; the bool only picks the field
        /// name.
        /// </summary>
        private void HandleSystemOptionsSirenModeEnum(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto deviceInput, bool internalSirenMode)
        {
            if (umsDevice!= null && deviceConfig != null && input.ConfigData != null)
            {
                string fieldName = internalSirenMode ? "InternalSirenMode" : "ExternalSirenMode";

                var sirenMode = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("StandardSiren") },
                { 1, _localizationSource.GetString("DcVolts") }
            };

                var flagsEnumsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = deviceInput,
                    FieldName = fieldName,
                    FlagsEnums = sirenMode,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsEnumsToBeBuilt);
            }
        }

        /// <summary>
        /// Audits TestMode as one of four values, keys 0 to 3, each labelled through
        /// _localizationSource.
        /// </summary>
        private void HandleSystemOptionsTestModeEnum(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto deviceInput)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var testMode = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("NoTest") },
                { 1, _localizationSource.GetString("EnableAutoTest") },
                { 2, _localizationSource.GetString("ManualAccessAutoSecureTest") },
                { 3, _localizationSource.GetString("AutoAccessTestOnly") }
            };

                var flagsEnumsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = deviceInput,
                    FieldName = "TestMode",
                    FlagsEnums = testMode,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsEnumsToBeBuilt);
            }
        }

        /// <summary>
        /// Audits EOLResistor as one of eleven values, keys 0 to 10. The labels are fixed strings
        /// rather than localized text, and key 10 carries a pair of values in one label.
        /// </summary>
        private void HandleSystemOptionsEolResistorEnum(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto deviceInput)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {

                var eolResistorRValue = new Dictionary<byte, string>
            {
                { 0, "10K" },
                { 1, "4K7" },
                { 2, "2K2" },
                { 3, "6K8" },
                {4, "5K6" },
                {5, "3K7"},
                {6, "3K3"},
                {7, "2K0"},
                {8, "1K5"},
                { 9, "1K0"},
                {10, "2K2/6K8"}
            };

                var flagsEnumsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = deviceInput,
                    FieldName = "EOLResistor",
                    FlagsEnums = eolResistorRValue,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsEnumsToBeBuilt);
            }
        }

        /// <summary>
        /// Audits SysOptFlags with the FLAGS type rather than ENUMS, using 24 entries keyed 0 to
        /// 23. Key 14 carries the Spare label but is still present, so the keys run with no gap.
        /// </summary>
        private void HandleSystemOptionsFlags(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto deviceInput)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {

                var systemOptionsFlags = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("SystemAlarmsSetSirenAndStrobe") },
                { 1, _localizationSource.GetString("SystemAlarmsLatch") },
                { 2, _localizationSource.GetString("DisplayUserFlags") },
                { 3, _localizationSource.GetString("InputTamperMonitoring") },
                { 4, _localizationSource.GetString("AutoDeisolateWhenAreaAccessed") },
                { 5, _localizationSource.GetString("DisplayOneInputAtA_Time") },
                { 6, _localizationSource.GetString("SkipAccessCheckForServiceTech") },
                { 7, _localizationSource.GetString("EnableV8Multibreak") },
                { 8, _localizationSource.GetString("EnableV8Numbering") },
                { 9, _localizationSource.GetString("NameFile") },
                { 10, _localizationSource.GetString("ExpandedTestSuccessReporting") },
                { 11, _localizationSource.GetString("SirenTesting") },
                { 12, _localizationSource.GetString("Disable0ENTERforCameraReset") },
                { 13, _localizationSource.GetString("DisableInsertOfUserCategory") },
                { 14, _localizationSource.GetString("Spare") },
                { 15, _localizationSource.GetString("ExpandedTestReporting") },
                { 16, _localizationSource.GetString("ExitFaultReporting") },
                { 17, _localizationSource.GetString("DisableCodeFromDisplaying") },
                { 18, _localizationSource.GetString("DisableFlashingAreaLEDs") },
                { 19, _localizationSource.GetString("DualCustodyCodeProgramming") },
                { 20, _localizationSource.GetString("DisplayAlarmInstantOnLCD") },
                { 21, _localizationSource.GetString("SirensOnlyAfterReportFail") },
                { 22, _localizationSource.GetString("FinancialOptions") },
                { 23, _localizationSource.GetString("DelayHoldupLockout") }
                };

                var flagsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = deviceInput,
                    FieldName = "SysOptFlags",
                    FlagsEnums = systemOptionsFlags,
                    FieldType = FieldType.FLAGS
                };
                HandleFlagsEnums(flagsToBeBuilt);
            }
        }

        /// <summary>
        /// Entry point for UltraSync options. Unlike the system-option path, the null check is made
        /// once here for the whole branch. ExcludeFields still runs after it whether or not that
        /// check passed, and it repeats its own check.
        /// </summary>
        public void HandleUltraSyncOptionsFlags(CreateOrEditControllerConfigDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            CreateOrEditDeviceDto deviceInput = new CreateOrEditDeviceDto();
            deviceInput.ConfigData = input.ConfigData;

            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // These are shared across cellular types.
                HandleUltraSyncOptionInterfaceSettingRemoteAccessFlags(deviceInput, umsDevice, deviceConfig);

                // Starts false, so a config whose JSON lacks the plus-only nested object, or whose
                // ConfigData is empty, takes the older path.
                bool isPlusDevice = false;

                // Deserialize the existing UltraSyncOptionsData into a typed object
                var ultraSyncOptionsData = string.IsNullOrEmpty(deviceConfig.ConfigData) ? null : JsonSerializer.Deserialize<UltraSyncOptionsData>(deviceConfig.ConfigData);

                // Check if the deserialized object contains the "UltraSyncFilterAndTestCallData" property
                if (ultraSyncOptionsData != null)
                {
                    // True here only when the nested object exists; the model and version checks
                    // below can only turn it false, never true.
                    isPlusDevice = ultraSyncOptionsData.UltraSyncFilterAndTestCallData != null;
                }

                // IsConnect+
                var UmsDeviceUid = umsDevice.DeviceUid;
                // The cache is keyed by the device's stored DeviceUid, and the lookup runs even
                // when Model has no value.
                var dbDeviceInfo = CachedManager.Instance.GetDbDeviceInfo(UmsDeviceUid);
                // For example, JSON with UltraSyncFilterAndTestCallData, Model Discovery and
                // version 150 gives false and the older path. The same JSON with Model unset stays
                // true.
                if (umsDevice.Model.HasValue)
                {
                    // This narrows the JSON check to Discovery devices with firmware version 200
                    // or above. When Model has no value, this line is skipped and the result rests
                    // on the JSON check alone.
                    isPlusDevice = isPlusDevice && umsDevice.Model.Value == (byte)PanelModel.Discovery && dbDeviceInfo.VersionNumber >= 200;
                }

                // Connect+
                if (isPlusDevice)
                {
                    // The plus path passes these five keys to AddExcludeProp before any handler
                    // runs; the older path passes none of them. Each key is the parent object and
                    // the field name joined by a space.
                    AddExcludeProp("InterfaceSettingsData EthernetPathEnabled");
                    AddExcludeProp("InterfaceSettingsData RadioPathEnabled");
                    AddExcludeProp("InterfaceSettingsData EthernetCommPath");
                    AddExcludeProp("InterfaceSettingsData RadioCommPath");
                    AddExcludeProp("InterfaceSettingsData RadioExpanderLocation");

                    // The Discovery options table holds the same two entries as the older path
                    // plus WebInterfaceEnabled.
                    HandleDiscoveryInterfaceSettingOptionsFlags(deviceInput, umsDevice, deviceConfig);
                    // Called twice with the same slot table, once per field name.
                    HandleDiscoveryUltraSyncSlotLocationEnums(deviceInput, umsDevice, deviceConfig, "PreferredSlot");
                    HandleDiscoveryUltraSyncSlotLocationEnums(deviceInput, umsDevice, deviceConfig, "AlternateSlot");

                    // Filter flags and test calls are both keyed under
                    // UltraSyncFilterAndTestCallData, the property whose presence selected this
                    // path.
                    HandleDiscoveryFilterFlags(umsDevice, deviceConfig, deviceInput);
                    HandleUltraSyncOptionTestCallsEnums(deviceInput, umsDevice, deviceConfig, "UltraSyncFilterAndTestCallData");
                }
                else
                {
                    // The older path audits RadioExpanderLocation, which the plus path excludes,
                    // and reads filter and test-call fields under FilterAndTestCallData.
                    HandleChplusInterfaceSettingOptionsFlags(deviceInput, umsDevice, deviceConfig);
                    HandleUltraSyncOptionRadioExpanderLocationEnums(deviceInput, umsDevice, deviceConfig);

                    HandleChplusFilterFlags(umsDevice, deviceConfig, deviceInput);
                    HandleUltraSyncOptionTestCallsEnums(deviceInput, umsDevice, deviceConfig, "FilterAndTestCallData");
                }
            }
            // Runs on every call after all handlers, including when the null check above failed.
            ExcludeFields(umsDevice, deviceConfig);
        }

        /// <summary>
        /// Builds two six-entry flag tables for the plus filter object. This method makes no null
        /// check of its own and relies on the check in its caller.
        /// </summary>
        private void HandleDiscoveryFilterFlags(Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto deviceInput)
        {
            var filterAndTestCallFlags1Plus = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("ReportAlarmEvents") },
                { 1, _localizationSource.GetString("ReportConnectionEvents") },
                { 2, _localizationSource.GetString("ReportSystemAlarms") },
                { 3, _localizationSource.GetString("SendEventsOutsideOfTimezone") },
                { 4, _localizationSource.GetString("CommonOpenClose") },
                { 5, _localizationSource.GetString("ReportCommunicationEvents") }
            };

            var flagsEnumsToBeBuilt1Plus = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = deviceInput,
                FieldName = "FormatAndFilterFlags",
                FlagsEnums = filterAndTestCallFlags1Plus,
                FieldType = FieldType.FLAGS
            };
            // The parent key matches the UltraSyncFilterAndTestCallData property that the caller
            // tested to choose this path.
            HandleFlagsEnums(flagsEnumsToBeBuilt1Plus, "UltraSyncFilterAndTestCallData");

            // Labels such as RemoveUnsentEvents and DisarmClearsPendingAlarms sit at other keys
            // and in other fields than in the older tables, so the two sets of tables cannot be
            // swapped.
            var filterAndTestCallFlags2Plus = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("ReportAccessEvents") },
                { 1, _localizationSource.GetString("RemoveUnsentEvents") },
                { 2, _localizationSource.GetString("MultiBreakAlarms") },
                { 3, _localizationSource.GetString("MultiBreakRestores") },
                { 4, _localizationSource.GetString("ReportOpenClose") },
                { 5, _localizationSource.GetString("DisarmClearsPendingAlarms") }
            };

            var flagsEnumsToBeBuilt2Plus = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = deviceInput,
                FieldName = "FormatAndFilterFlags2",
                FlagsEnums = filterAndTestCallFlags2Plus,
                FieldType = FieldType.FLAGS
            };
            HandleFlagsEnums(flagsEnumsToBeBuilt2Plus, "UltraSyncFilterAndTestCallData");
        }

        /// <summary>
        /// Builds four eight-entry flag tables, keys 0 to 7, for the older filter object, all under
        /// the parent key FilterAndTestCallData. Like the plus version, it makes no null check and
        /// relies on its caller's.
        /// </summary>
        private void HandleChplusFilterFlags(Device umsDevice, DeviceConfig deviceConfig, CreateOrEditDeviceDto deviceInput)
        {
            var filterAndTestCallFlags1 = new Dictionary<byte, string>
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

            var flagsEnumsToBeBuilt1 = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = deviceInput,
                FieldName = "FormatFlags",
                FlagsEnums = filterAndTestCallFlags1,
                FieldType = FieldType.FLAGS
            };
            HandleFlagsEnums(flagsEnumsToBeBuilt1, "FilterAndTestCallData");

            var filterAndTestCallFlags2 = new Dictionary<byte, string>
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

            var flagsEnumsToBeBuilt2 = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = deviceInput,
                FieldName = "FilterFlags",
                FlagsEnums = filterAndTestCallFlags2,
                FieldType = FieldType.FLAGS
            };
            HandleFlagsEnums(flagsEnumsToBeBuilt2, "FilterAndTestCallData");

            // Unused positions are labelled Spare, so keys 4, 6 and 7 here all map to the same
            // text.
            var filterAndTestCallFlags3 = new Dictionary<byte, string>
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

            var flagsEnumsToBeBuilt3 = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = deviceInput,
                FieldName = "ReportingFlags",
                FlagsEnums = filterAndTestCallFlags3,
                FieldType = FieldType.FLAGS
            };
            HandleFlagsEnums(flagsEnumsToBeBuilt3, "FilterAndTestCallData");

            // Only key 0 names an option in ExtraFlags; keys 1 to 7 are all Spare.
            var filterAndTestCallFlags4 = new Dictionary<byte, string>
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

            var flagsEnumsToBeBuilt4 = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = deviceInput,
                FieldName = "ExtraFlags",
                FlagsEnums = filterAndTestCallFlags4,
                FieldType = FieldType.FLAGS
            };
            HandleFlagsEnums(flagsEnumsToBeBuilt4, "FilterAndTestCallData");
        }

        /// <summary>
        /// Shared by both paths: parentKey chooses FilterAndTestCallData or
        /// UltraSyncFilterAndTestCallData, and the tables are the same either way. TestOption takes
        /// keys 0 to 8 and TestDayOfWeek keys 0 to 6.
        /// </summary>
        private void HandleUltraSyncOptionTestCallsEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, string parentKey)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Test Type and Options
                var testOption = new Dictionary<byte, string>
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

                var flagsEnumsToBeBuilt12 = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "TestOption",
                    FlagsEnums = testOption,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsEnumsToBeBuilt12, parentKey);

                // Day Of Week
                var testDayOfWeek = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("Sunday") },
                { 1, _localizationSource.GetString("Monday") },
                { 2, _localizationSource.GetString("Tuesday") },
                { 3, _localizationSource.GetString("Wednesday") },
                { 4, _localizationSource.GetString("Thursday") },
                { 5, _localizationSource.GetString("Friday") },
                { 6, _localizationSource.GetString("Saturday") }
            };

                var flagsEnumsToBeBuilt13 = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "TestDayOfWeek",
                    FlagsEnums = testDayOfWeek,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsEnumsToBeBuilt13, parentKey);
            }
        }

        /// <summary>
        /// Keys start at 1, so a value at key 0 has no label in this table; Discovery adds key 3
        /// for the web interface.
        /// </summary>
        private void HandleDiscoveryInterfaceSettingOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var ipCommOptionFlags = new Dictionary<byte, string>
            {
                { 1, _localizationSource.GetString("MonitorSecondarySimLink") },
                { 2, _localizationSource.GetString("SirenBeepOnAreaArm") },
                { 3, _localizationSource.GetString("WebInterfaceEnabled") }

            };

                var flagsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "Options",
                    FlagsEnums = ipCommOptionFlags,
                    FieldType = FieldType.FLAGS
                };
                HandleFlagsEnums(flagsToBeBuilt, "InterfaceSettingsData");
            }
        }

        /// <summary>
        /// Same table as the Discovery version without key 3, so a stored key 3 has no label on the
        /// older path.
        /// </summary>
        private void HandleChplusInterfaceSettingOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var ipCommOptionFlags = new Dictionary<byte, string>
            {
                { 1, _localizationSource.GetString("MonitorSecondarySimLink") },
                { 2, _localizationSource.GetString("SirenBeepOnAreaArm") },
            };

                var flagsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "Options",
                    FlagsEnums = ipCommOptionFlags,
                    FieldType = FieldType.FLAGS
                };
                HandleFlagsEnums(flagsToBeBuilt, "InterfaceSettingsData");
            }
        }

        /// <summary>
        /// Called before the device type is decided, so both paths audit RemoteOptions with the
        /// same five entries, keys 0 to 4, under InterfaceSettingsData.
        /// </summary>
        private void HandleUltraSyncOptionInterfaceSettingRemoteAccessFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var remoteOptions = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("AllowRemoteConnection") },
                { 1, _localizationSource.GetString("AllowProgrammingIfAnyAreaArmed") },
                { 2, _localizationSource.GetString("AllowRemoteControl") },
                { 3, _localizationSource.GetString("RestrictControlIfAnyAreaArmed") },
                { 4, _localizationSource.GetString("AllowFirmwareUpgradeIfAnyAreaArmed") },
            };

                var flagsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "RemoteOptions",
                    FlagsEnums = remoteOptions,
                    FieldType = FieldType.FLAGS
                };
                HandleFlagsEnums(flagsToBeBuilt, "InterfaceSettingsData");
            }
        }

        /// <summary>
        /// fieldName is PreferredSlot or AlternateSlot, and both use one four-entry table. Keys 0
        /// and 1 are localized, while keys 2 and 3 are fixed USB labels.
        /// </summary>
        private void HandleDiscoveryUltraSyncSlotLocationEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, string fieldName)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Connect+ EthernetSlot and RadioSlot
                var cellularSlot = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("Disabled") },
                { 1, _localizationSource.GetString("OnboardEthernet") },
                { 2, "USB-1" },
                { 3, "USB-2" },
            };

                var flagsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = fieldName,
                    FlagsEnums = cellularSlot,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsToBeBuilt, "InterfaceSettingsData");
            }
        }

        /// <summary>
        /// The Expander word is localized once and a number is appended, so key 2 reads as that
        /// word followed by " 2". Key 0 is the localized None.
        /// </summary>
        private void HandleUltraSyncOptionRadioExpanderLocationEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var expanderString = _localizationSource.GetString("Expander");
                var cellularSlot = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("None") },
                { 1, expanderString + " 1" },
                { 2, expanderString + " 2" },
            };

                var flagsToBeBuilt = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "RadioExpanderLocation",
                    FlagsEnums = cellularSlot,
                    FieldType = FieldType.ENUMS
                };
                HandleFlagsEnums(flagsToBeBuilt, "InterfaceSettingsData");
            }
        }

        /// <summary>
        /// Parses deviceConfig.ConfigData again and passes the name of each nested filter object
        /// that is null to AddExcludeProp. A config with only one of them excludes the other, and
        /// one with neither excludes both. Empty ConfigData excludes nothing, and malformed JSON
        /// throws here too.
        /// </summary>
        private void ExcludeFields(Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                // Deserialize the new UltraSyncOptionsData into a typed object
                var ultraSyncOptionsData = JsonSerializer.Deserialize<UltraSyncOptionsData>(deviceConfig.ConfigData);

                // Check if the deserialized object contains the "filterAndTestCallData" property
                if (ultraSyncOptionsData != null)
                {
                    if (ultraSyncOptionsData.FilterAndTestCallData == null)
                    {
                        AddExcludeProp("FilterAndTestCallData");
                    }
                    if (ultraSyncOptionsData.UltraSyncFilterAndTestCallData == null)
                    {
                        AddExcludeProp("UltraSyncFilterAndTestCallData");
                    }
                }
            }
        }
    }
}
