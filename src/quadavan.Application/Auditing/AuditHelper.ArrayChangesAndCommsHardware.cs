/*
 * Turns differences between a device's stored and submitted JSON configuration into audit
 * change-log entries. The bitmap helpers expand integer arrays into comma-separated 1-based
 * numbers. LogArrayChanges uses TrackArrayChanges and RemoveCommonItems to sort keyed entries into
 * added, updated and removed, then logs each one through AddFieldAuditLog or DoJsonDiff. The enum
 * and flag handlers build byte-to-label maps and pass them, with a field name, to
 * HandleFlagsEnums. AddAssetDetailsLog sets the shared _device, _operatorId, _deviceRepository and
 * _umsAuditInfo state before logging and sending. HandleCommsHardwareFlagsAndEnums picks modem/USB
 * or Wi-Fi handling from the parent controller's model and cached version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Domain.Repositories;
using Newtonsoft.Json.Linq;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Auditing
{
    public partial class AuditHelper
    {
        /// <summary>
        /// Builds a label such as "SIM 2" when the token has a SimNumber property, otherwise
        /// returns an empty string.
        /// </summary>
        private string GetSimAuthenticationNameKey(JToken token)
        {
            string parentKeyName = "";
            if (token["SimNumber"] != null)
            {
                parentKeyName = $"{"SIM"} {token["SimNumber"]}";
            }
            return parentKeyName;
        }


        /// <summary>
        /// Builds the display label for a flags field. A non-empty Name property on flagsToken wins
        /// ("parent name flags"). Without one, a non-negative idx adds a 1-based index, so
        /// parentKey "Inputs", flagsName "Flags", idx 2 gives "Inputs (Index [3]) Flags". A
        /// negative idx gives "Inputs Flags".
        /// </summary>
        private static string GetPathKeyName(string parentKey, string flagsName, int idx, JToken flagsToken)
        {
            string name = "";
            if (flagsToken["Name"] != null)
            {
                name = flagsToken["Name"].Value<string>();
            }

            string parentKeyName = "";
            if (string.IsNullOrEmpty(name))
            {
                if (idx >= 0)
                {
                    parentKeyName = $"{parentKey} (Index [{idx + 1}]) {flagsName}";
                }
                else
                {
                    parentKeyName = parentKey + " " + flagsName;
                }
            }
            else
            {
                parentKeyName = $"{parentKey} {name} {flagsName}";
            }

            return parentKeyName;
        }

        /// <summary>
        /// Renders a timezone segment as one line of text. For example, start 8:05, end 17:00,
        /// Sunday and Monday bits set and holiday bits 0 and 2 set gives "Start 08:05, End 17:00
        /// Sun Mon  H3". Each day name carries a trailing space, so the result has a double space
        /// before the holiday part.
        /// </summary>
        public static string ConvertSegmentToString(quadavan.ServiceCore.Shared.TimezoneSegment segment)
        {
            var holidayTypeStr = "None";
            // Every set holiday bit overwrites holidayTypeStr, so only the highest set bit of the
            // low eight is reported. Bits 0 and 2 give "H3", not "H1 H3", and no set bit leaves
            // "None".
            for (int holidayTypeBit = 0; holidayTypeBit < 8; holidayTypeBit++)
            {
                if (BitUtils.TestBit((uint)segment.HolidayTypes, holidayTypeBit))
                {
                    holidayTypeStr = $"H{holidayTypeBit + 1}";
                }
            }

            var segmentDaysStr = "";
            // Bit 0 maps to Sunday through bit 6 to Saturday. Names are appended in that order,
            // whatever order the caller thinks of the days in.
            for (int segmentDay = 0; segmentDay < 7; segmentDay++)
            {
                if (TcUtility.IsBitSet((int)segment.SegmentDays, segmentDay))
                {
                    switch (segmentDay)
                    {
                        case 0:
                            segmentDaysStr += "Sun ";
                            break;
                        case 1:
                            segmentDaysStr += "Mon ";
                            break;
                        case 2:
                            segmentDaysStr += "Tue ";
                            break;
                        case 3:
                            segmentDaysStr += "Wed ";
                            break;
                        case 4:
                            segmentDaysStr += "Thu ";
                            break;
                        case 5:
                            segmentDaysStr += "Fri ";
                            break;
                        case 6:
                            segmentDaysStr += "Sat ";
                            break;
                    }
                }
            }

            // The D2 format pads each part to two digits, so hour 8 and minute 5 become "08:05".
            string startTime = $"{segment.StartHour:D2}:{segment.StartMinute:D2}";
            string endTime = $"{segment.EndHour:D2}:{segment.EndMinute:D2}";
            return $"Start {startTime}, End {endTime} {segmentDaysStr} {holidayTypeStr}";
        }

        /// <summary>
        /// Door landing floors and door areas use the same bitmap layout, so both delegate to
        /// HandleEntityByteArrays unchanged.
        /// </summary>
        private void Handle4DCDoorLandingFloors(string parentFieldName, JArray oldArr, JArray newArr)
        {
            HandleEntityByteArrays(parentFieldName, oldArr, newArr);
        }
        private void Handle4DCDoorAreas(string parentFieldName, JArray oldArr, JArray newArr)
        {
            HandleEntityByteArrays(parentFieldName, oldArr, newArr);
        }

        /// <summary>
        /// Compares two bitmap arrays element by element and logs the set bits on each side as one
        /// ChangeLog. The loop runs to oldArr.Count and indexes newArr at the same position, so
        /// newArr must be at least as long; any extra new elements are ignored. If _umsAuditInfo is
        /// set, one entry is appended even when both lists come out identical.
        /// </summary>
        private void HandleEntityByteArrays(string parentFieldName, JArray oldArr, JArray newArr)
        {
            List<string> oldStrList = new List<string>();
            List<string> newStrList = new List<string>();

            for (int containerIdx = 0; containerIdx < oldArr.Count; containerIdx++)
            {
                JToken oldToken = oldArr[containerIdx];
                JToken newToken = newArr[containerIdx];

                // Both tokens must be JSON integers before the uint casts below. Any other token
                // type, such as a string or a float, stops the whole comparison with
                // InvalidOperationException.
                if (oldToken.Type != JTokenType.Integer || newToken.Type != JTokenType.Integer)
                    throw new InvalidOperationException("Arrays must contain integers for bitwise comparison.");

                uint oldValue = (uint)oldToken;
                uint newValue = (uint)newToken;

                // Only the low eight bits of each element are read, so each element stands for
                // eight consecutive numbers.
                for (int bitIdx = 0; bitIdx < 8; bitIdx++)
                {
                    // Numbers are 1-based and run on across elements: bit b of element c maps to
                    // c*8+b+1. For example, bit 1 of element 1 gives 10, so old [1,0] and new
                    // [0,2] log "1" → "10".
                    int readerPersonType = (containerIdx * 8) + bitIdx + 1;

                    bool oldBit = BitUtils.TestBit(oldValue, bitIdx);
                    bool newBit = BitUtils.TestBit(newValue, bitIdx);

                    if (oldBit)
                        oldStrList.Add($"{readerPersonType}");
                    if (newBit)
                        newStrList.Add($"{readerPersonType}");
                }
            }
            // The null-conditional skips logging entirely when no audit info has been created yet.
            _umsAuditInfo?.ChangeLogs.Add(new ChangeLog
            {
                Field = parentFieldName,
                Old = string.Join(",", oldStrList),
                New = string.Join(",", newStrList)
            });
        }

        /// <summary>
        /// Uses the same numbering as HandleEntityByteArrays for a single array. For example,
        /// [0x81] has bits 0 and 7 set and gives "1,8"; an empty array, or one with no set bits,
        /// gives an empty string.
        /// </summary>
        protected string ConvertEntityByteArrayToString(JArray arr)
        {
            List<string> oldStrList = new List<string>();

            for (int containerIdx = 0; containerIdx < arr.Count; containerIdx++)
            {
                JToken oldToken = arr[containerIdx];

                if (oldToken.Type != JTokenType.Integer)
                    throw new InvalidOperationException("Array must contain integers for bitwise comparison.");

                uint oldValue = (uint)oldToken;

                for (int bitIdx = 0; bitIdx < 8; bitIdx++)
                {
                    int readerPersonType = (containerIdx * 8) + bitIdx + 1;

                    bool oldBit = BitUtils.TestBit(oldValue, bitIdx);

                    if (oldBit)
                        oldStrList.Add($"{readerPersonType}");
                }
            }

            return string.Join(",", oldStrList);
        }

        /// <summary>
        /// Logs the differences between two keyed lists, where Item1 is the label and Item2 the
        /// rendered value. If exactly one entry was removed and one was added under the same label,
        /// they are logged as one change, and only when both values are non-empty. Otherwise
        /// additions are logged as "None" → value, skipping empty values. Updates are logged next,
        /// and removals last as value → "None", with empty values included.
        /// </summary>
        private void LogArrayChanges(List<Tuple<string?, string>> oldStrArr, List<Tuple<string?, string>> newStrArr)
        {
            TrackArrayChanges(oldStrArr, newStrArr, out var updatedItems, out var addedItems, out var removedItems);

            if (removedItems != null && removedItems.Count == 1
                && addedItems != null && addedItems.Count == 1 && removedItems[0].Item1 == addedItems[0].Item1)
            {
                if (!string.IsNullOrEmpty(removedItems[0].Item2) && !string.IsNullOrEmpty(addedItems[0].Item2))
                {
                    AddFieldAuditLog(removedItems[0].Item1 ?? "", removedItems[0].Item2, addedItems[0].Item2);
                }
            }
            else
            {
                if (addedItems != null)
                {
                    foreach (var addedItem in addedItems)
                    {
                        if (string.IsNullOrEmpty(addedItem.Item2))
                            continue;

                        AddFieldAuditLog(addedItem.Item1 ?? "", "None", addedItem.Item2);
                    }
                }

                if (updatedItems != null)
                {
                    foreach (var updatedItem in updatedItems)
                    {
                        var oldItem = updatedItem.Item1;
                        var newItem = updatedItem.Item2;

                        // When either value is a JSON object, the pair is handed to DoJsonDiff
                        // under the entry's label so nested fields are diffed individually instead
                        // of logging two whole JSON strings.
                        if (IsJObject(oldItem.Item2) || IsJObject(newItem.Item2))
                        {
                            DoJsonDiff(oldItem.Item2, newItem.Item2, oldItem.Item1 ?? "");
                        }
                        else
                        {
                            AddFieldAuditLog(oldItem.Item1 ?? "", oldItem.Item2, newItem.Item2);
                        }
                    }
                }

                if (removedItems != null)
                {
                    foreach (var removedItem in removedItems)
                    {
                        AddFieldAuditLog(removedItem.Item1 ?? "", removedItem.Item2, "None");
                    }
                }
            }
        }

        /// <summary>
        /// Classifies entries after exact (label, value) pairs present on both sides have been
        /// dropped. For example, old [("A","1"),("B","2")] and new [("A","1"),("B","3"),("C","4")]
        /// yield B updated 2→3, C added and nothing removed. Matching is by GetKey on the label
        /// only. If several new entries share a key, each pairs with the same first matching old
        /// entry.
        /// </summary>
        private void TrackArrayChanges(List<Tuple<string?, string>> oldStrArr, List<Tuple<string?, string>> newStrArr, out List<Tuple<Tuple<string?, string>, Tuple<string?, string>>> updatedItems, out List<Tuple<string?, string>> addedItems, out List<Tuple<string?, string>> removedItems)
        {
            // The ref arguments reassign only this method's parameters, so the caller's lists keep
            // their original contents.
            RemoveCommonItems(ref oldStrArr, ref newStrArr);

            updatedItems = new List<Tuple<Tuple<string?, string>, Tuple<string?, string>>>();
            addedItems = new List<Tuple<string?, string>>();
            foreach (var newItem in newStrArr)
            {
                string newItemKey = GetKey(newItem);
                var oldItem = oldStrArr.FirstOrDefault(o => GetKey(o) == newItemKey);
                if (oldItem != null)
                {
                    updatedItems.Add(new Tuple<Tuple<string?, string>, Tuple<string?, string>>(oldItem, newItem));
                }
                else
                {
                    addedItems.Add(newItem);
                }
            }

            // An old entry counts as removed only if no remaining new entry shares its key. An
            // entry whose value changed is therefore reported as updated, not as both removed and
            // added.
            removedItems = oldStrArr.Where(oldItem => !newStrArr.Any(newItem => GetKey(newItem) == GetKey(oldItem)))
                                    .ToList();
        }

        /// <summary>
        /// Removes from each list the tuples that appear unchanged in the other. Tuple equality
        /// compares both components. Except also returns distinct elements, so duplicate tuples
        /// within one list collapse to one.
        /// </summary>
        protected static void RemoveCommonItems(ref List<Tuple<string?, string>> oldStrArr, ref List<Tuple<string?, string>> newStrArr)
        {
            // The copies are taken before oldStrArr is reassigned, so the second Except compares
            // the new list against the full original old list rather than the already reduced one.
            List<Tuple<string?, string>> oldStrList = new List<Tuple<string?, string>>();
            foreach (var tuple in oldStrArr)
            {
                oldStrList.Add(new Tuple<string?, string>(tuple.Item1, tuple.Item2));
            }

            List<Tuple<string?, string>> newStrList = new List<Tuple<string?, string>>();
            foreach (var tuple in newStrArr)
            {
                newStrList.Add(new Tuple<string?, string>(tuple.Item1, tuple.Item2));
            }

            oldStrArr = oldStrArr.Except(newStrList).ToList();
            newStrArr = newStrArr.Except(oldStrList).ToList();
        }

        /// <summary>
        /// Matching keys come from the label alone through GroupAuditHelper.GetKey; the value never
        /// affects matching.
        /// </summary>
        private string GetKey(Tuple<string?, string> item)
        {
            return GroupAuditHelper.GetKey(item.Item1);
        }

        /// <summary>
        /// Looks up the localized text under "RasModel" plus the number, for example "RasModel3"
        /// for 3, and turns a null result into an empty string.
        /// </summary>
        public string HandleRasModelEnum(int rasModelNo)
        {
            return _localizationSource.GetString($"RasModel{rasModelNo}") ?? "";
        }

        /// <summary>
        /// Same lookup pattern as HandleRasModelEnum, using the "DgpModel" prefix.
        /// </summary>
        public string HandleDgpModelEnum(int rasModelNo)
        {
            return _localizationSource.GetString($"DgpModel{rasModelNo}") ?? "";
        }

        /// <summary>
        /// Only keys 0–10 are mapped. For example, 1 gives "4K7", and any byte above 10 makes the
        /// dictionary indexer throw KeyNotFoundException instead of returning empty text.
        /// </summary>
        public string HandleEolResistorEnum(byte eolResistorKey)
        {
            var empty = new Dictionary<byte, string>
                {
                    { (byte)0, "10K" },
                    { (byte)1, "4K7" },
                    { (byte)2, "2K2" },
                    { (byte)3, "6K8" },
                    { (byte)4, "5K6" },
                    { (byte)5, "3K7" },
                    { (byte)6, "3K3" },
                    { (byte)7, "2K0" },
                    { (byte)8, "1K5" },
                    { (byte)9, "1K0" },
                    { (byte)10, "2K2/6K8" }
                }[eolResistorKey];
            return empty ?? "";
        }

        /// <summary>
        /// Only 0 and 1 are mapped, so any other byte throws KeyNotFoundException. The ?? covers a
        /// null localization result.
        /// </summary>
        public string HandleSirenModeEnum(byte sirenMode)
        {
            var enumMap = new Dictionary<byte, string>();
            enumMap.Add((byte)0, _localizationSource.GetString("StandardSiren"));
            enumMap.Add((byte)1, _localizationSource.GetString("DcVolts"));

            return enumMap[sirenMode] ?? "";
        }

        /// <summary>
        /// The three labels are keyed 0–2, and BuildFlagString turns the byte into text from them;
        /// a null result becomes an empty string.
        /// </summary>
        public string HandleInputExpanderTypeFlags(byte inputExpanderType)
        {
            var enumMap = new Dictionary<byte, string>
            {
                { (byte)0, _localizationSource.GetString("InputExpander1") },
                { (byte)1, _localizationSource.GetString("InputExpander2") },
                { (byte)2, _localizationSource.GetString("InputExpander3") }
            };

            return BuildFlagString(enumMap, inputExpanderType) ?? "";
        }

        /// <summary>
        /// Logs changes to a device's asset details. It does nothing when input or umsDevice is
        /// null. It fills the shared _device, _operatorId and _deviceRepository fields before any
        /// lookup, because the later helpers read them. Old values come from the stored umsDevice
        /// and new values from input.
        /// </summary>
        internal async System.Threading.Tasks.Task AddAssetDetailsLog(DeviceAssetDto input, quadavan.Entities.Device umsDevice, int userId, IRepository<quadavan.Entities.Device> deviceRepository, DbActionType dbActionType)
        {

            if (input != null && umsDevice != null)
            {
                var deviceType = umsDevice.Type;
                _device = umsDevice;
                _operatorId = userId;
                _deviceRepository = deviceRepository;

                // A device with no UID gets controller id 0, which skips the controller lookup
                // below and leaves deviceName empty.
                int controllerId = string.IsNullOrEmpty(umsDevice.DeviceUid) ? 0 : UidHelper.GetControllerId(umsDevice.DeviceUid);
                await GetControllerName(controllerId);
                string deviceName = string.Empty;

                if (controllerId > 0)
                {
                    var scDevice = await _deviceRepository.GetAsync(controllerId);
                    if (scDevice != null)
                    {
                        if (!String.IsNullOrEmpty(scDevice.Name))
                        {
                            // A controller, or a device of type value 205, is named by the
                            // controller's name alone. Any other device gets "controller name +
                            // space + device name", for example "Main Panel Door 1".
                            if (deviceType == DeviceType.Controller || (int)deviceType == 205)
                            {
                                deviceName = scDevice.Name ?? "";
                            }
                            else
                            {
                                deviceName = scDevice.Name + " " + umsDevice.Name;
                            }
                        }
                        // Copies the controller's SiteId onto the tracked device entity as a side
                        // effect of logging.
                        umsDevice.SiteId = scDevice.SiteId;
                    }
                }

                CreateUmsAuditInfo(umsDevice, deviceType, deviceName, dbActionType);
                // Assigned only after CreateUmsAuditInfo has run, since _umsAuditInfo is used
                // directly here without a null check.
                _umsAuditInfo.ControllerId = controllerId;

                AddFieldAuditLog("AssetType", umsDevice.AssetType, input.AssetType);
                AddDateTimeAuditLog("LastServiced", umsDevice.LastServiced, input.LastServiced, true);
                AddDateTimeAuditLog("NextServiceDue", umsDevice.NextServiceDue, input.NextServiceDue, true);
                AddFieldAuditLog("Manufacturer", umsDevice.Manufacturer, input.Manufacturer);
                AddFieldAuditLog("ModelPartNumber", umsDevice.ModelPartNumber, input.ModelPartNumber);
                AddFieldAuditLog("Description", umsDevice.Description, input.Description);
                AddFieldAuditLog("InstalledBy", umsDevice.InstalledBy, input.InstalledBy);
                // Sending comes last so every field log added above is included.
                await SendAuditLog();
            }
        }

        /// <summary>
        /// Runs the control-flag, ramp-rate and protocol handlers in that order. Each one returns
        /// silently if the device, config or input ConfigData is null, but input itself must not be
        /// null because each handler reads input.ConfigData.
        /// </summary>
        public void HandleAutomationZoneFlagsAndEnums(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            HandleAutomationZoneControlFlags(input, umsDevice, deviceConfig);

            HandleAutomationZoneRampRateEnums(input, umsDevice, deviceConfig);

            HandleAutomationZoneProtocolForZoneEnums(input, umsDevice, deviceConfig);
        }
        private void HandleAutomationZoneControlFlags(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Keys 0–7 label the eight bits of ControlFlags, which is treated as FLAGS, so
                // each changed bit can be reported separately.
                var flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("AutomationZoneEnabled") },
                    { (byte)1, _localizationSource.GetString("AutoEventFlagTrigInvertMask") },
                    { (byte)2, _localizationSource.GetString("QuickControlMask") },
                    { (byte)3, _localizationSource.GetString("ManualControlMask") },
                    { (byte)4, _localizationSource.GetString("AutomationOnlyOnForMask") },
                    { (byte)5, _localizationSource.GetString("AutomationZoneToHistoryMask") },
                    { (byte)6, _localizationSource.GetString("AutomationZoneOffControlMask") },
                    { (byte)7, _localizationSource.GetString("AutomationZoneOnControlMask") }
                };

                var flagsEnumDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ControlFlags",
                    FlagsEnums = flagsEnumMap,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        private void HandleAutomationZoneRampRateEnums(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // RampRate is an ENUMS field with sixteen values, 0–15, each with its own
                // localized label.
                var flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("AutomationRampRate0") },
                    { (byte)1, _localizationSource.GetString("AutomationRampRate1") },
                    { (byte)2, _localizationSource.GetString("AutomationRampRate2") },
                    { (byte)3, _localizationSource.GetString("AutomationRampRate3") },
                    { (byte)4, _localizationSource.GetString("AutomationRampRate4") },
                    { (byte)5, _localizationSource.GetString("AutomationRampRate5") },
                    { (byte)6, _localizationSource.GetString("AutomationRampRate6") },
                    { (byte)7, _localizationSource.GetString("AutomationRampRate7") },
                    { (byte)8, _localizationSource.GetString("AutomationRampRate8") },
                    { (byte)9, _localizationSource.GetString("AutomationRampRate9") },
                    { (byte)10, _localizationSource.GetString("AutomationRampRate10") },
                    { (byte)11, _localizationSource.GetString("AutomationRampRate11") },
                    { (byte)12, _localizationSource.GetString("AutomationRampRate12") },
                    { (byte)13, _localizationSource.GetString("AutomationRampRate13") },
                    { (byte)14, _localizationSource.GetString("AutomationRampRate14") },
                    { (byte)15, _localizationSource.GetString("AutomationRampRate15") }
                };

                var flagsEnumDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "RampRate",
                    FlagsEnums = flagsEnumMap,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        private void HandleAutomationZoneProtocolForZoneEnums(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // ProtocolForZone is an ENUMS field with values 0–4.
                var flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("ProtocolForZone0") },
                    { (byte)1, _localizationSource.GetString("ProtocolForZone1") },
                    { (byte)2, _localizationSource.GetString("ProtocolForZone2") },
                    { (byte)3, _localizationSource.GetString("ProtocolForZone3") },
                    { (byte)4, _localizationSource.GetString("ProtocolForZone4") }
                };

                var flagsEnumDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ProtocolForZone",
                    FlagsEnums = flagsEnumMap,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumDto);
            }
        }

        /// <summary>
        /// Wraps the controller config data in a CreateOrEditDeviceDto carrying only ConfigData, so
        /// the device-based enum handlers can be reused. It then logs StartDay, EndDay, StartMonth
        /// and EndMonth in that order.
        /// </summary>
        public void HandleClockCorrectionAndDstEnums(CreateOrEditControllerConfigDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            var inputDevice = new CreateOrEditDeviceDto
            {
                ConfigData = input.ConfigData
            };
            HandleClockCorrectionAndDstDayEnums(inputDevice, umsDevice, deviceConfig, true);
            HandleClockCorrectionAndDstDayEnums(inputDevice, umsDevice, deviceConfig, false);
            HandleClockCorrectionAndDstMonthEnums(inputDevice, umsDevice, deviceConfig, true);
            HandleClockCorrectionAndDstMonthEnums(inputDevice, umsDevice, deviceConfig, false);
        }
        private void HandleClockCorrectionAndDstDayEnums(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig, bool start)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // The key order is not sequential: 2 means the last Sunday and 3–5 mean the second
                // to fourth Sundays. A stored value of 2 is therefore shown as
                // "LastSundayOfMonth".
                var flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("Disabled") },
                    { (byte)1, _localizationSource.GetString("FirstSundayOfMonth") },
                    { (byte)3, _localizationSource.GetString("SecondSundayOfMonth") },
                    { (byte)4, _localizationSource.GetString("ThirdSundayOfMonth") },
                    { (byte)5, _localizationSource.GetString("FourthSundayOfMonth") },
                    { (byte)2, _localizationSource.GetString("LastSundayOfMonth") }
                };

                var flagsEnumDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = (start ? "Start" : "End") + "Day",
                    FlagsEnums = flagsEnumMap,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumDto);
            }
        }
        private void HandleClockCorrectionAndDstMonthEnums(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig, bool start)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Months are keyed 1–12 and there is no entry for 0.
                var flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)1, _localizationSource.GetString("January") },
                    { (byte)2, _localizationSource.GetString("February") },
                    { (byte)3, _localizationSource.GetString("March") },
                    { (byte)4, _localizationSource.GetString("April") },
                    { (byte)5, _localizationSource.GetString("May") },
                    { (byte)6, _localizationSource.GetString("June") },
                    { (byte)7, _localizationSource.GetString("July") },
                    { (byte)8, _localizationSource.GetString("August") },
                    { (byte)9, _localizationSource.GetString("September") },
                    { (byte)10, _localizationSource.GetString("October") },
                    { (byte)11, _localizationSource.GetString("November") },
                    { (byte)12, _localizationSource.GetString("December") }
                };

                var flagsEnumDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = (start ? "Start" : "End") + "Month",
                    FlagsEnums = flagsEnumMap,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumDto);
            }
        }

        /// <summary>
        /// Chooses which comms-hardware sections to log. The wired/Wi-Fi choice is true only when
        /// the device's parent controller has Model 22 and a cached VersionNumber of at least 200.
        /// In that case Wi-Fi discovery flags are logged in place of modem and USB flags. Serial,
        /// SIM, Ethernet and expander handling always run, and ExcludeFields runs last.
        /// _deviceRepository must already be assigned before this is called.
        /// </summary>
        public void HandleCommsHardwareFlagsAndEnums(quadavan.Entities.Dtos.CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var donEthernet = false;
                int controllerId = string.IsNullOrEmpty(umsDevice.DeviceUid) ? 0 : UidHelper.GetControllerId(umsDevice.DeviceUid);
                if (controllerId > 0)
                {
                    // Rebuilds the controller's own UID from its id so its cached version can be
                    // looked up; the repository lookup supplies its model.
                    string uid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
                    CachedInfo cachedInfo = CachedManager.Instance.GetDbDeviceInfo(uid);
                    quadavan.Entities.Device device = _deviceRepository.Get(controllerId);
                    if (device != null)
                    {
                        if (device.Model == 22 && cachedInfo.VersionNumber >= 200)
                        {
                            donEthernet = true;
                        }
                    }
                }

                if (!donEthernet)
                {
                    HandleCommsHardwareModemFlags(input, umsDevice, deviceConfig);
                    HandleCommsHardwareUsbFlags(input, umsDevice, deviceConfig);
                }
                else
                {
                    HandleDiscoveryWifiFlags(input, umsDevice, deviceConfig);
                }
                HandleCommsHardwareSerialOptions(input, umsDevice, deviceConfig);
                HandleCommsHardwareSimAuthenticationEnums(input, umsDevice, deviceConfig);
                HandleCommsHardwareEthernetFlags(input, umsDevice, deviceConfig, donEthernet);
				HandleCommsHardwareExpanderEnums(input, umsDevice, deviceConfig, donEthernet);
                ExcludeFields(input);
            }
        }
        private void HandleCommsHardwareModemFlags(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("MonitorRing") },
                    { (byte)1, _localizationSource.GetString("EnableBlindDialing") },
                    { (byte)2, _localizationSource.GetString("LineFaultMonitoring") },
                    { (byte)3, _localizationSource.GetString("EnableNewZealandDialing") }
                };

                var flagsEnumDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ModemFlags",
                    FlagsEnums = flagsEnumMap,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumDto, 1);
            }
        }
        private void HandleCommsHardwareSerialOptions(CreateOrEditDeviceDto input, quadavan.Entities.Device umsDevice, quadavan.Entities.DeviceConfig deviceConfig)
        {
            // Also needs non-empty stored ConfigData, because it is parsed with JObject.Parse
            // below.
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                // Key 1 has an empty label, so that rate value is shown as blank text.
                var flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("Disabled") },
                    { (byte)1, "" },
                    { (byte)2, "1200" },
                    { (byte)3, "2400" },
                    { (byte)4, "4800" },
                    { (byte)5, "9600" },
                    { (byte)6, "19200" },
                    { (byte)7, "38400" },
                    { (byte)8, "57600" },
                    { (byte)9, "115200" }
                };

                var flagsEnumDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "SerialPortRate",
                    FlagsEnums = flagsEnumMap,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumDto, "RS232EthernetWifiData");


                // These keys are the bit positions within SerialOptions: 0 is parity detection, 1
                // is parity and 2 is stop bits. They are compared by hand below instead of through
                // HandleFlagsEnums.
                flagsEnumMap = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("EnableParityDetection") },
                    { (byte)1, _localizationSource.GetString("Parity") },
                    { (byte)2, _localizationSource.GetString("StopBits") }
                };
                int idx = 1;
                var parentKeyName = "SerialOptions";
                var newJson = JObject.Parse(input.ConfigData.ToString());
                var oldJson = JObject.Parse(deviceConfig.ConfigData);

                // The section is picked by position: it is the second top-level property of each
                // capitalized JSON document. A document with fewer than two properties throws
                // ArgumentOutOfRangeException. property1Details is the new side and
                // property2Details the old side.
                var property1Details = Capitalize(newJson).Properties().ToList()[idx].Value;
                var property2Details = Capitalize(oldJson).Properties().ToList()[idx].Value;

                if (property1Details.Type == JTokenType.Object && property2Details.Type == JTokenType.Object)
                {
                    // The comparison runs only when both sides are objects containing
                    // SerialOptions; otherwise nothing is logged for it.
                    if (property1Details[parentKeyName] != null && property2Details[parentKeyName] != null)
                    {

                        int oldSerialOptions = property2Details[parentKeyName].Value<int>();
                        int newSerialOptions = property1Details[parentKeyName].Value<int>();
                        if (oldSerialOptions != newSerialOptions)
                        {
                            string oddParity = _localizationSource.GetString("OddParity");
                            string evenParity = _localizationSource.GetString("EvenParity");
                            string none = _localizationSource.GetString("None");
                            string? oldOverride = null;
                            string? newOverride = null;

                            // Takes the dictionary's first entry, the parity-detection bit at key
                            // 0, and confirms it by comparing its localized label.
                            var firstFlagEnum = flagsEnumMap.FirstOrDefault();

                            // When parity detection turns on, the old parity is shown as None;
                            // when it turns off, the new parity is shown as None. For example, old
                            // 0b000 and new 0b011 log Parity as None → even.
                            if ((oldSerialOptions & (1 << firstFlagEnum.Key)) != (newSerialOptions & (1 << firstFlagEnum.Key)))
                            {
                                if (firstFlagEnum.Value == _localizationSource.GetString("EnableParityDetection"))
                                {
                                    if ((oldSerialOptions & (1 << firstFlagEnum.Key)) == 0 &&
                                        (newSerialOptions & (1 << firstFlagEnum.Key)) != 0)
                                    {
                                        oldOverride = none;
                                    }
                                    else if ((oldSerialOptions & (1 << firstFlagEnum.Key)) != 0 &&
                                             (newSerialOptions & (1 << firstFlagEnum.Key)) == 0)
                                    {
                                        newOverride = none;
                                    }
                                }
                            }

                            // The parity-detection bit has no log entry of its own; its change
                            // shows up only through the Parity entry. In the override cases Parity
                            // is logged even if bit 1 did not change.
                            foreach (var flag in flagsEnumMap)
                            {
                                if (flag.Value == _localizationSource.GetString("Parity"))
                                {
                                    // A clear parity bit means odd parity and a set bit means even
                                    // parity. For example, old 0b001 and new 0b000 log odd → None.
                                    if (oldOverride == none)
                                    {
                                        AddFieldAuditLog(flag.Value, none,
                                            (newSerialOptions & (1 << flag.Key)) == 0 ? oddParity : evenParity);
                                    }
                                    else if (newOverride == none)
                                    {
                                        AddFieldAuditLog(flag.Value,
                                            (oldSerialOptions & (1 << flag.Key)) == 0 ? oddParity : evenParity,
                                            none);
                                    }
                                    else if ((oldSerialOptions & (1 << flag.Key)) != (newSerialOptions & (1 << flag.Key)))
                                    {
                                        AddFieldAuditLog(flag.Value,
                                            (oldSerialOptions & (1 << flag.Key)) == 0 ? oddParity : evenParity,
                                            (newSerialOptions & (1 << flag.Key)) == 0 ? oddParity : evenParity);
                                    }
                                }

                                // A clear stop-bit flag means "1" and a set flag means "2". For
                                // example, old 0b000 and new 0b100 log "1" → "2".
                                if ((oldSerialOptions & (1 << flag.Key)) != (newSerialOptions & (1 << flag.Key)) &&
                                        flag.Value == _localizationSource.GetString("StopBits"))
                                {
                                    AddFieldAuditLog(flag.Value,
                                        (oldSerialOptions & (1 << flag.Key)) == 0 ? "1" : "2",
                                        (newSerialOptions & (1 << flag.Key)) == 0 ? "1" : "2");
                                }
                            }

                            // Registers the SerialOptions path of the new-side section with
                            // AddExcludeProp. This happens only when the value changed, after its
                            // parts have been logged individually.
                            AddExcludeProp($"{property1Details.Parent.Path} {parentKeyName}");
                        }
                    }
                }

            }
        }
    
    }
}
