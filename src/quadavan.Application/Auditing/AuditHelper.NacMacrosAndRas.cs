/*
 * Turns the differences between a device's stored configuration JSON and an edited copy into audit
 * entries for NAC controller options, panel macros and RAS keypads. Most handlers only build a
 * table from numeric codes to display labels, localized or literal, and pass it to
 * HandleFlagsEnums with the field name, the field kind (ENUMS or FLAGS) and sometimes a section
 * name. The macro input/output number, RAS flag/LED and RAS model handlers instead parse both JSON
 * texts, compare the capitalized property values and write entries through AddFieldAuditLog or a
 * changes-log helper. They then pass the field to AddExcludeProp. HandlePanelMacroFlagsAndEnums
 * and HandleRasFlagsAndEnums run their handlers in a fixed sequence on the same input, device and
 * config.
 */
using Abp.Localization;
using Abp.Localization.Sources;
using Abp.Runtime.Validation.Interception;
using Abp.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using quadavan.Configuration;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using System.Web;
using System.Text;


namespace quadavan.Auditing
{
    public partial class AuditHelper
    {
        /// <summary>
        /// Audits the relay-bus choice under a field name chosen by the caller, since the same
        /// table serves more than one field. It has localized labels for codes 0–3, and a lookup
        /// that returns null becomes an empty label.
        /// </summary>
        private void HandleNacRelayBusEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, string fieldName)
        {
            // Like the other handlers here, it does nothing when the device, the stored config or
            // the edited ConfigData is null. A null input itself is not guarded and would throw on
            // the ConfigData read.
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;

            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("None") ?? "" },
                    { 1, _localizationSource.GetString("Onboard") ?? "" },
                    { 2, _localizationSource.GetString("DGP") ?? ""},
                    { 3, _localizationSource.GetString("Ras") ?? "" }
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = fieldName,
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };
            // The "OptionsData" argument is the section name handed on to HandleFlagsEnums. The
            // macro handlers further down call it without one.
            HandleFlagsEnums(flagsEnumsDto, "OptionsData");
        }

        /// <summary>
        /// The bus-format labels are literal protocol names, not localization keys, so the audit
        /// text is the same in every language. Codes 0–3 are mapped and any higher code has no
        /// label here.
        /// </summary>
        private void HandleNacBusFormatEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, string fieldName)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;

            var flags = new Dictionary<byte, string>
                {
                    { 0, "Tecom" },
                    { 1, "OSDP" },
                    { 2, "Aperio" },
                    { 3, "Sallis" },
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = fieldName,
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };
            HandleFlagsEnums(flagsEnumsDto, "OptionsData");
        }

        /// <summary>
        /// Baud rates are stored as codes 0–5 and shown as literal rates. For example, a change
        /// from code 1 to code 3 has the labels 9600 and 38400; code 6 or above has no entry.
        /// </summary>
        private void HandleNacBusBaudEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, string fieldName)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;

            var flags = new Dictionary<byte, string>
                {
                    { 0, "4800" },
                    { 1, "9600" },
                    { 2, "19200" },
                    { 3, "38400" },
                    { 4, "57600" },
                    { 5, "115200" }
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = fieldName,
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };
            HandleFlagsEnums(flagsEnumsDto, "OptionsData");
        }

        /// <summary>
        /// Uses the fixed field name "DuressMode", unlike the bus handlers above. Its four
        /// localized labels cover codes 0–3.
        /// </summary>
        private void HandleNacDuressModeEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;

            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("NoDuress") ?? "" },
                    { 1, _localizationSource.GetString("IncrementLastDigit") ?? ""  },
                    { 2, _localizationSource.GetString("AddLastDigit") ?? ""  },
                    { 3, _localizationSource.GetString("AddFirstDigit") ?? "" }
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "DuressMode",
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };
            HandleFlagsEnums(flagsEnumsDto, "OptionsData");
        }

        /// <summary>
        /// Siren mode has only two codes, 0 and 1, under the fixed field "SirenMode".
        /// </summary>
        private void HandleNacSirenModeEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;

            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("StandardSiren") ?? "" },
                    { 1, _localizationSource.GetString("DcVolts") ?? "" }
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "SirenMode",
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };
            HandleFlagsEnums(flagsEnumsDto, "OptionsData");
        }

        /// <summary>
        /// ControllerOptions is the only NAC field here passed as FieldType.FLAGS rather than
        /// ENUMS. Its table has two entries, keys 0 and 1.
        /// </summary>
        private void HandleNacControllerOptionsFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;

            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("TamperMonitoring") ?? "" },
                    { 1, _localizationSource.GetString("SirenMonitoring") ?? "" },
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "ControllerOptions",
                FlagsEnums = flags,
                FieldType = FieldType.FLAGS
            };

            HandleFlagsEnums(flagsEnumsDto, "OptionsData");
        }

        /// <summary>
        /// The end-of-line resistor table gives all 16 codes from 0 to 15 literal labels, covering
        /// single values, paired values and the two no-resistor cases.
        /// </summary>
        private void HandleNacOptionsEolResistorEnum(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;
            var flags = new Dictionary<byte, string>
                    {
                        { 0, "10K" },
                        { 1, "4K7" },
                        { 2, "2K2" },
                        { 3, "6K8" },
                        { 4, "5K6" },
                        { 5, "3K7" },
                        { 6, "3K3" },
                        { 7, "2K0" },
                        { 8, "1K5" },
                        { 9, "1K0" },
                        { 10, "2K2/6K8" },
                        { 11, "8K2(EU)" },
                        { 12, "4K7 + 2K2 (EU)" },
                        { 13, "8K2G (Fault + Antimask)" },
                        { 14, "NO EOL NC" },
                        { 15, "NO EOL NO" }
                    };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "EolResistor",
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };

            HandleFlagsEnums(flagsEnumsDto, "OptionsData");
        }

        /// <summary>
        /// The NAC mode table skips code 3, so a stored 3 has no label here. Labels are assembled
        /// from localized parts; for example, code 5 becomes "&lt;IPExtended&gt; 8-&lt;Door&gt;
        /// (&lt;SoftwareManagedNAC&gt;)". A part that comes back null interpolates as an empty
        /// string.
        /// </summary>
        private void HandleNacModeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;
            var flags = new Dictionary<byte, string>
        {
            { 0, _localizationSource.GetString("None") ?? "" },
            { 1, $"{_localizationSource.GetString("Classic")} 4-{_localizationSource.GetString("Door")} ({_localizationSource.GetString("PanelManagedNAC")})" },
            { 2, $"{_localizationSource.GetString("IPExtended")} 4-{_localizationSource.GetString("Door")} ({_localizationSource.GetString("SoftwareManagedNAC")})" },
            { 4, $"{_localizationSource.GetString("Classic")} 8-{_localizationSource.GetString("Door")} ({_localizationSource.GetString("PanelManagedNAC")})" },
            { 5, $"{_localizationSource.GetString("IPExtended")} 8-{_localizationSource.GetString("Door")} ({_localizationSource.GetString("SoftwareManagedNAC")})" },
            { 6, $"{_localizationSource.GetString("Classic")} 2-{_localizationSource.GetString("Door")} ({_localizationSource.GetString("PanelManagedNAC")})" },
            { 7, $"{_localizationSource.GetString("IPExtended")} 2-{_localizationSource.GetString("Door")} ({_localizationSource.GetString("SoftwareManagedNAC")})" }
        };


            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "Mode",
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };

            // Unlike the other NAC handlers, this one passes "CommonDgpOptions" as the section
            // name.
            HandleFlagsEnums(flagsEnumsDto, "CommonDgpOptions");
        }

        /// <summary>
        /// Audits every macro field in one pass: first the type, logic, input-type and output-type
        /// tables, then the four input numbers and the output number. Each step reads the same
        /// input and stored config independently.
        /// </summary>
        public void HandlePanelMacroFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            HandleMacroTypeEnums(input, umsDevice, deviceConfig);
            HandleMacroLogicFlags(input, umsDevice, deviceConfig);
            HandleMacroInputTypeFlags(input, umsDevice, deviceConfig);
            HandleMacroOutputEnums(input, umsDevice, deviceConfig);
            HandleInputNo(input, umsDevice, deviceConfig, 1);
            HandleInputNo(input, umsDevice, deviceConfig, 2);
            HandleInputNo(input, umsDevice, deviceConfig, 3);
            HandleInputNo(input, umsDevice, deviceConfig, 4);
            HandleOutputNo(input, umsDevice, deviceConfig);
        }

        /// <summary>
        /// Audits the macro's output number as a readable device name rather than a bare number.
        /// How the number is resolved depends on OutputType, so an entry is written when either the
        /// number or the output type changed.
        /// </summary>
        private void HandleOutputNo(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            string fieldName = "OutputNo";

            // The stored ConfigData must be non-empty because it is parsed directly. JObject.Parse
            // also expects both texts to hold a JSON object.
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
                return;

            JObject editedJObj = JObject.Parse(input.ConfigData.ToString());
            JObject oldJObj = JObject.Parse(deviceConfig.ConfigData);

            // Both objects are passed through Capitalize before matching, so the lookup uses the
            // capitalized name "OutputNo".
            JProperty editedJObjProp = Capitalize(editedJObj).Properties().SingleOrDefault(p => p.Name == fieldName);
            JProperty oldJObjProp = Capitalize(oldJObj).Properties().SingleOrDefault(p => p.Name == fieldName);

            // If the field is absent from either copy, there is nothing to compare and no entry is
            // written.
            if (editedJObjProp == null || oldJObjProp == null)
                return;

            int editedVal = editedJObjProp.Value.Value<int>();
            int oldVal = oldJObjProp.Value.Value<int>();

            // GetMacroType expects "OutputType" to exist in both objects once an OutputNo has been
            // found.
            int editedOutputType = GetMacroType(editedJObj, "OutputType");
            int oldOutputType = GetMacroType(oldJObj, "OutputType");

            // A change of output type alone is enough to log, even when the number is the same,
            // because the same number can then refer to a different device.
            if (editedVal != oldVal || editedOutputType != oldOutputType)
            {
                // Output type 0 means the number is described as a UMS unit; any other value means
                // it is looked up as a relay.
                DeviceType editedDevType = editedOutputType == 0 ? DeviceType.UMS_DEVICE : DeviceType.RELAY;
                DeviceType oldDevType = oldOutputType == 0 ? DeviceType.UMS_DEVICE : DeviceType.RELAY;
                // The device must have a ParentId, which serves as the controller id for relay
                // lookups. A null ParentId makes .Value throw InvalidOperationException.
                int controllerId = umsDevice.ParentId.Value;
                // A number of 0 is shown as the literal "None" without any lookup. For example,
                // old 0 and new 3 with output type 1 logs "None" and then the name of relay 3 on
                // the parent controller.
                AddFieldAuditLog(fieldName, oldVal == 0 ? "None" : GetDescription(oldDevType, oldVal, controllerId), editedVal == 0 ? "None" : GetDescription(editedDevType, editedVal, controllerId));
                AddExcludeProp(fieldName ?? "");
            }
        }

        /// <summary>
        /// Same comparison as HandleOutputNo, but for one of the four macro inputs, selected by
        /// inputIndex from 1 to 4 and read from the field Input1No to Input4No.
        /// </summary>
        private void HandleInputNo(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig, int inputIndex)
        {
            string fieldName = $"Input{inputIndex}No";

            if (umsDevice == null || deviceConfig == null || input.ConfigData == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
                return;

            JObject editedJObj = JObject.Parse(input.ConfigData.ToString());
            JObject oldJObj = JObject.Parse(deviceConfig.ConfigData);

            JProperty editedJObjProp = Capitalize(editedJObj).Properties().SingleOrDefault(p => p.Name == fieldName);
            JProperty oldJObjProp = Capitalize(oldJObj).Properties().SingleOrDefault(p => p.Name == fieldName);

            if (editedJObjProp == null || oldJObjProp == null)
                return;

            int editedVal = editedJObjProp.Value.Value<int>();
            int oldVal = oldJObjProp.Value.Value<int>();

            // Each input owns one bit of MacroInputType, so only that bit is compared. The mask is
            // 2^(inputIndex-1). For example, with MacroInputType 5 (binary 101), input 3 gives 5 &
            // 4 = 4 and input 2 gives 5 & 2 = 0.
            int editedMacroInputType = GetMacroType(editedJObj, "MacroInputType") & (int)Math.Pow(2, inputIndex - 1);
            int oldMacroInputType = GetMacroType(oldJObj, "MacroInputType") & (int)Math.Pow(2, inputIndex - 1);

            // A flipped bit for this input triggers an entry even when the input number is
            // unchanged.
            if (editedVal != oldVal || editedMacroInputType != oldMacroInputType)
            {
                // A clear bit means the number names a UMS unit; a set bit means it names an input
                // device.
                DeviceType editedDevType = editedMacroInputType == 0 ? DeviceType.UMS_DEVICE : DeviceType.INPUT;
                DeviceType oldDevType = oldMacroInputType == 0 ? DeviceType.UMS_DEVICE : DeviceType.INPUT;
                int controllerId = umsDevice.ParentId.Value;
                AddFieldAuditLog(fieldName, oldVal == 0 ? "None" : GetDescription(oldDevType, oldVal, controllerId), editedVal == 0 ? "None" : GetDescription(editedDevType, editedVal, controllerId));
                AddExcludeProp(fieldName ?? "");
            }
        }

        /// <summary>
        /// Describes a numbered device for the audit text. A UMS unit becomes the localized name of
        /// the enum value plus the number, for example "&lt;UMS_DEVICE label&gt; 7". Relays and
        /// inputs are resolved to a name through their UID.
        /// </summary>
        private String GetDescription(DeviceType devType, int devNo, int controllerId)
        {
            if(devType == DeviceType.UMS_DEVICE)
            {
                var unitNo = _localizationSource.GetString(devType.ToString());
                return $"{unitNo} {devNo}";
            }
            // The UID combines the device type, the parent controller id and the device number, so
            // the same number can resolve to different names on different controllers.
            string devUid = UidHelper.BuildDeviceUid(devType, controllerId, devNo);
            return GetDeviceName(devUid);
        }

        /// <summary>
        /// Reads an integer field from the capitalized object. The field must be present, because
        /// SingleOrDefault returns null for a missing property and the following .Value dereference
        /// then throws.
        /// </summary>
        private int GetMacroType(JObject jObj, string fieldName)
        {
            return Capitalize(jObj).Properties().SingleOrDefault(p => p.Name == fieldName).Value.Value<int>();
        }

        /// <summary>
        /// Macro type codes 0–10 are labelled by the keys MacroType0 to MacroType10. There is no
        /// null fallback here, unlike the NAC tables.
        /// </summary>
        private void HandleMacroTypeEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;
            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("MacroType0")},
                    { 1, _localizationSource.GetString("MacroType1") },
                    { 2, _localizationSource.GetString("MacroType2") },
                    { 3, _localizationSource.GetString("MacroType3") },
                    { 4, _localizationSource.GetString("MacroType4") },
                    { 5, _localizationSource.GetString("MacroType5")},
                    { 6, _localizationSource.GetString("MacroType6") },
                    { 7, _localizationSource.GetString("MacroType7") },
                    { 8, _localizationSource.GetString("MacroType8") },
                    { 9, _localizationSource.GetString("MacroType9") },
                    { 10, _localizationSource.GetString("MacroType10") },
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "MacroType",
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };

            // Called without a section name, unlike the NAC handlers.
            HandleFlagsEnums(flagsEnumsDto);
        }

        /// <summary>
        /// MacroLogic is passed as FLAGS, with eight labelled entries keyed 0–7.
        /// </summary>
        private void HandleMacroLogicFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;
            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("MacroLogic0")},
                    { 1, _localizationSource.GetString("MacroLogic1") },
                    { 2, _localizationSource.GetString("MacroLogic2") },
                    { 3, _localizationSource.GetString("MacroLogic3") },
                    { 4, _localizationSource.GetString("MacroLogic4") },
                    { 5, _localizationSource.GetString("MacroLogic5") },
                    { 6, _localizationSource.GetString("MacroLogic6") },
                    { 7, _localizationSource.GetString("MacroLogic7") }
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "MacroLogic",
                FlagsEnums = flags,
                FieldType = FieldType.FLAGS
            };

            HandleFlagsEnums(flagsEnumsDto);
        }

        /// <summary>
        /// MacroInputType is passed as FLAGS with four entries. These are the same bits
        /// HandleInputNo tests to decide whether each input number names a UMS unit or an input
        /// device.
        /// </summary>
        private void HandleMacroInputTypeFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;
            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("MacroInputType0")},
                    { 1, _localizationSource.GetString("MacroInputType1") },
                    { 2, _localizationSource.GetString("MacroInputType2") },
                    { 3, _localizationSource.GetString("MacroInputType3") }
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "MacroInputType",
                FlagsEnums = flags,
                FieldType = FieldType.FLAGS
            };

            HandleFlagsEnums(flagsEnumsDto);
        }

        /// <summary>
        /// OutputType has codes 0 and 1. It is the same field HandleOutputNo reads to choose
        /// between a UMS unit and a relay.
        /// </summary>
        private void HandleMacroOutputEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;
            var flags = new Dictionary<byte, string>
                {
                    { 0, _localizationSource.GetString("MacroOutputTypeEvent")},
                    { 1, _localizationSource.GetString("MacroOutputTypeInput") }
                };

            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "OutputType",
                FlagsEnums = flags,
                FieldType = FieldType.ENUMS
            };

            HandleFlagsEnums(flagsEnumsDto);
        }

        /// <summary>
        /// Runs the RAS flag and LED comparison first, then the model comparison.
        /// </summary>
        public void HandleRasFlagsAndEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            HandleRasFlags(input, umsDevice, deviceConfig);
            HandleRasModelEnums(input, umsDevice, deviceConfig);
        }

        /// <summary>
        /// Compares two RAS parts directly: the "Flags" integer, logged through AddFlagsChangesLog,
        /// and the "Leds" array, logged item by item. Like the other direct comparisons, it needs a
        /// non-empty stored ConfigData.
        /// </summary>
        public void HandleRasFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
                return;

            JObject editedJObj = JObject.Parse(input.ConfigData.ToString());
            JObject oldJObj = JObject.Parse(deviceConfig.ConfigData);

            List<JProperty> editedJObjProps = Capitalize(editedJObj).Properties().ToList();
            List<JProperty> oldJObjProps = Capitalize(oldJObj).Properties().ToList();

            // A property counts only if its name is exactly "Flags" after capitalization and it
            // has a value.
            JProperty editedFlags = editedJObjProps.Find((JProperty e) => e.HasValues && e.Name == "Flags");
            JProperty oldFlags = oldJObjProps.Find((JProperty e) => e.HasValues && e.Name == "Flags");

            if (editedFlags != null && oldFlags != null && editedFlags.HasValues && oldFlags.HasValues)
            {
                // The values are compared as nullable ints, so nothing is logged or excluded
                // unless they differ.
                if (editedFlags.Value.Value<int?>() != oldFlags.Value.Value<int?>())
                {
                    // The keys are not contiguous: 1, 6, 9 and 16–22 have no label, and 23 is
                    // labelled "Enabled". The table is built only after a difference has been
                    // found.
                    var flags = new Dictionary<byte, string>
            {
                { 0, _localizationSource.GetString("LcdArmingStation") },
                { 2, _localizationSource.GetString("ResetFromRasWithoutCode") },
                { 3, _localizationSource.GetString("EntryExitConsoleWarning") },
                { 4, _localizationSource.GetString("DoorEventOnAlarmCodes") },
                { 5, _localizationSource.GetString("ToggleKeyboardControl") },
                { 7, _localizationSource.GetString("EnterKeyOpenDoorOnly") },
                { 8, _localizationSource.GetString("CardArmsAfter3Badges") },
                { 10, _localizationSource.GetString("CodeAndCard") },
                { 11, _localizationSource.GetString("RestrictUserCategoryToDisarm") },
                { 12, _localizationSource.GetString("DisplayShuntOnRAS") },
                { 13, _localizationSource.GetString("ArmDisarmUsingOneKey") }, 
                { 14, _localizationSource.GetString("CardAutoDisarm") },
                { 15, _localizationSource.GetString("CardAlwaysArmDisarm") },
                { 23, _localizationSource.GetString("Enabled") }
            };

                    // The table, the old value and the new value are passed to AddFlagsChangesLog
                    // with an empty field name.
                    AddFlagsChangesLog(flags, oldFlags.Value.To<int>(), editedFlags.Value.To<int>(), "");
                    AddExcludeProp("Flags");
                }
            }

            // The LED areas are held as an array property "Leds" in each copy.
            JProperty editedLeds = editedJObjProps.Find((JProperty e) => e.HasValues && e.Name == "Leds");
            JProperty oldLeds = oldJObjProps.Find((JProperty e) => e.HasValues && e.Name == "Leds");

            if (editedLeds != null && oldLeds != null && editedLeds.HasValues && oldLeds.HasValues)
            {
                List<JToken> originalLeds = oldLeds.Value.ToList();
                List<JToken> editedLedsList = editedLeds.Value.ToList();
                // Exactly 16 positions are read, so both arrays must hold at least 16 items, or
                // indexing throws ArgumentOutOfRangeException. Items past 16 are not compared.
                for (int i = 0; i < 16; i++)
                {
                    int originalValue = originalLeds[i].To<int>();
                    int editedValue = editedLedsList[i].To<int>();
                    // Each changed position gets its own entry, numbered from 1, with 0 shown as
                    // blank. For example, index 4 going from 0 to 2 logs "LED 5 area" with the
                    // values "" and "2".
                    if (originalValue != editedValue)
                        AddFieldAuditLog("LED " + (i + 1).ToString() + " area", originalValue == 0 ? "" : originalValue.ToString(), editedValue == 0 ? "" : editedValue.ToString());
                }
                // "Leds" is excluded whenever both arrays are present, even if no position
                // changed.
                AddExcludeProp("Leds");
            }
        }

        /// <summary>
        /// The RAS model codes are 20001–20019, 20031 and 65535, 21 labels in all. Each label comes
        /// from the key "RasModel" plus the code.
        /// </summary>
        private void HandleRasModelEnums(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice == null || deviceConfig == null || input.ConfigData == null)
                return;
            // The keys are int rather than byte because these codes exceed 255, so this table goes
            // to HandleIntEnums instead of HandleFlagsEnums.
            var flags = new Dictionary<int, string>();
            for(int i = 20001; i <= 20019; i++)
            {
                flags.Add(i, _localizationSource.GetString($"RasModel{i}"));
            }
            flags.Add(20031, _localizationSource.GetString("RasModel20031"));
            flags.Add(65535, _localizationSource.GetString("RasModel65535"));

            // No FieldType is set, because HandleIntEnums reads only the device, config, input and
            // field name from the DTO.
            FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
            {
                UmsDevice = umsDevice,
                DeviceConfig = deviceConfig,
                Input = input,
                FieldName = "Model"
            };

            HandleIntEnums(flagsEnumsDto, flags);
        }

        /// <summary>
        /// Generic comparison of a single integer code between the stored and edited JSON. It uses
        /// the field name from the DTO and a caller-supplied int-keyed label table, and hands any
        /// change to AddIntEnumsChangesLog.
        /// </summary>
        public void HandleIntEnums(FlagsEnumsDto flagsEnumsDto, Dictionary<int, string> flags)
        {
            var umsDevice = flagsEnumsDto.UmsDevice;
            var deviceConfig = flagsEnumsDto.DeviceConfig;
            var input = flagsEnumsDto.Input;
            var flagsName = flagsEnumsDto.FieldName;

            if (umsDevice == null || deviceConfig == null || input.ConfigData == null || string.IsNullOrEmpty(deviceConfig.ConfigData))
                return;

            JObject editedJObj = JObject.Parse(input.ConfigData.ToString());
            JObject oldJObj = JObject.Parse(deviceConfig.ConfigData);

            List<JProperty> editedJObjProps = Capitalize(editedJObj).Properties().ToList();
            List<JProperty> oldJObjProps = Capitalize(oldJObj).Properties().ToList();

            // Matches only a property whose capitalized name equals the field name and that has a
            // value.
            JProperty? editedFlags = editedJObjProps.Find((JProperty e) => e.HasValues && e.Name == flagsName);
            JProperty? oldFlags = oldJObjProps.Find((JProperty e) => e.HasValues && e.Name == flagsName);

            if (editedFlags != null && oldFlags != null && editedFlags.HasValues && oldFlags.HasValues)
            {
                // Both values are read as long, so a code like 65535 compares without overflow.
                if (editedFlags.Value.Value<long>() != oldFlags.Value.Value<long>())
                {
                    long? oldVal = oldFlags.Value.Value<long>();
                    long? editedVal = editedFlags.Value.Value<long>();

                    // Both values are always set on this path, so AddIntEnumsChangesLog takes its
                    // first branch.
                    AddIntEnumsChangesLog(flags, oldVal, editedVal, flagsName);
                    // The field is excluded once the values differ, even if AddIntEnumsChangesLog
                    // wrote nothing because a code had no label.
                    AddExcludeProp(flagsName);
                }
            }
        }

        /// <summary>
        /// Writes a label-to-label entry for an integer code. The outcome depends on which of the
        /// two values is present, and nothing is written when neither is.
        /// </summary>
        public void AddIntEnumsChangesLog(Dictionary<int, string> flags, long? oldFlags, long? newFlags, string flagsName)
        {
            if (oldFlags.HasValue && newFlags.HasValue)
            {
                // Both codes must be in the table. If either is unknown, for example 20020 in the
                // RAS model table, no entry is written.
                if (flags.ContainsKey((int)oldFlags.Value) && flags.ContainsKey((int)newFlags.Value))
                    AddFieldAuditLog(flagsName, flags[(int)oldFlags.Value], flags[(int)newFlags.Value]);
            }
            else if (newFlags.HasValue)
            {
                // With only a new value, the entry is delegated to AddEnumsChangesLog.
                AddEnumsChangesLog(flags, newFlags.Value, flagsName);
            }
            else if (oldFlags.HasValue)
            {
                // With only an old value, its label is logged against an empty new value, provided
                // the code is in the table.
                if (flags.ContainsKey((int)oldFlags.Value))
                    AddFieldAuditLog(flagsName, flags[(int)oldFlags.Value], "");
            }
        }
    }
}
