/*
 * Compares the device configuration JSON submitted in a CreateOrEditDeviceDto (called xpt here)
 * with the stored DeviceConfig.ConfigData (called act) and records audit ChangeLog entries for
 * fields that hold bit flags or enum codes. Each handler parses both JSON strings and runs them
 * through Capitalize before matching property names. It then finds the field by top-level name,
 * parent key, key pair, list index, or inside V8ControllerOptions. When the two values differ, it
 * turns the numbers into readable text through the flag-string builders or AddEnumsChangesLog and
 * passes the field path to AddExcludeProp. Array-valued parents are handed to
 * CompareFlagsOrEnumsInArrays, and every entry goes into the shared _umsAuditInfo.ChangeLogs list.
 */
using Abp;
using Abp.Localization.Sources;
using Abp.Timing;
using AutoMapper;
using Castle.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using NUglify.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public partial class AuditHelper
    {
        /// <summary>
        /// Writes compact change logs for five bit-mask fields inside the V8ControllerOptions
        /// object. Each of the four RAS masks maps bits 0–15 to numbers 1–16, and the DGP mask maps
        /// bits 0–14 to numbers 1–15.
        /// </summary>
        public void HandleV8DoorControllerFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            // Every part must be present. If the stored config string is empty, nothing is logged
            // for the device at all, not even as a new setting.
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                // The submitted ConfigData is turned back into text and parsed again, so both
                // sides reach Capitalize as fresh JObjects built the same way.
                var xpt = JObject.Parse(input.ConfigData.ToString());
                var act = JObject.Parse(deviceConfig.ConfigData);
                var xptProperties = (Capitalize(xpt).Properties()).ToList();
                var actProperties = (Capitalize(act).Properties()).ToList();
                // The property is matched by exact name after Capitalize. A V8ControllerOptions
                // property with no child values counts as absent.
                var xptProp = xptProperties.Find(p => p.HasValues && p.Name == "V8ControllerOptions");
                var actProp = actProperties.Find(p => p.HasValues && p.Name == "V8ControllerOptions");
                if (xptProp != null && xptProp.HasValues)
                {
                    var xptPropValuesTokens = xptProp.Value.ToList();
                    // If the stored config has no V8ControllerOptions, every mask found in the
                    // submission is logged as new, with "None" as its old value.
                    if (actProp == null || !actProp.HasValues)
                    {
                        // FindValueHelper looks the field up by path suffix among the option
                        // tokens. A null result means the field is not present, so that mask is
                        // skipped.
                        var fieldValue = FindValueHelper(xptPropValuesTokens, ".PolledRas");
                        if (fieldValue != null)
                        {
                            var flags = new Dictionary<byte, string>();
                            // Bit index i is labelled i+1. For example, a value of 5 (bits 0 and
                            // 2) is logged as "1,3" by BuildCompactFlagString.
                            for (byte i = 0; i < 16; i++)
                            {
                                flags.Add(i, "Poll RAS " + (i + 1));
                            }
                            // The one-value overload fixes Old to "None". If no bits are set, New
                            // is an empty string.
                            AddFlagsChangesLogCompact(flags, fieldValue.Value, "Poll RAS");
                            // The exclusion key is the container name, a space, then the field
                            // name. It matches the other handlers' "path field" format.
                            AddExcludeProp("V8ControllerOptions PolledRas");
                        }
                        fieldValue = FindValueHelper(xptPropValuesTokens, ".LcdRas");
                        if (fieldValue != null)
                        {
                            var flags = new Dictionary<byte, string>();
                            for (byte i = 0; i < 16; i++)
                            {
                                flags.Add(i, "RAS LCD fitted " + (i + 1));
                            }
                            AddFlagsChangesLogCompact(flags, fieldValue.Value, "RAS LCD fitted");
                            AddExcludeProp("V8ControllerOptions LcdRas");
                        }
                        fieldValue = FindValueHelper(xptPropValuesTokens, ".EgressRas");
                        if (fieldValue != null)
                        {
                            var flags = new Dictionary<byte, string>();
                            for (byte i = 0; i < 16; i++)
                            {
                                flags.Add(i, "RAS egress input " + (i + 1));
                            }
                            AddFlagsChangesLogCompact(flags, fieldValue.Value, "RAS egress input");
                            AddExcludeProp("V8ControllerOptions EgressRas");
                        }
                        fieldValue = FindValueHelper(xptPropValuesTokens, ".ToggleRas");
                        if (fieldValue != null)
                        {
                            var flags = new Dictionary<byte, string>();
                            for (byte i = 0; i < 16; i++)
                            {
                                flags.Add(i, "Toggle RAS " + (i + 1));
                            }
                            AddFlagsChangesLogCompact(flags, fieldValue.Value, "Toggle RAS");
                            AddExcludeProp("V8ControllerOptions ToggleRas");
                        }
                        fieldValue = FindValueHelper(xptPropValuesTokens, ".PolledDgp");
                        if (fieldValue != null)
                        {
                            var flags = new Dictionary<byte, string>();
                            // DGP uses 15 labels rather than 16, so bit 15 of this mask never
                            // appears in the log.
                            for (byte i = 0; i < 15; i++)
                            {
                                flags.Add(i, "Poll DGP " + (i + 1));
                            }
                            AddFlagsChangesLogCompact(flags, fieldValue.Value, "Poll DGP");
                            AddExcludeProp("V8ControllerOptions PolledDgp");
                        }
                    }
                    else
                    {
                        // Both sides hold V8ControllerOptions, so each mask is logged only when it
                        // is present in both and the two values differ.
                        var actPropValuesTokens = actProp.Value.ToList();
                        var fieldValue1 = FindValueHelper(xptPropValuesTokens, ".PolledRas");
                        var fieldValue2 = FindValueHelper(actPropValuesTokens, ".PolledRas");
                        // A mask missing from either side is skipped without comment, so a field
                        // that was added or removed leaves no entry here.
                        if (fieldValue1 != null && fieldValue2 != null)
                        {
                            if (fieldValue1 != fieldValue2)
                            {
                                var flags = new Dictionary<byte, string>();
                                for (byte i = 0; i < 16; i++)
                                {
                                    flags.Add(i, "Poll RAS " + (i + 1));
                                }
                                // The stored value goes first as the old value and the submitted
                                // value second as the new one. For example, stored 3 and submitted
                                // 5 log Old "1,2" and New "1,3".
                                AddFlagsChangesLogCompact(flags, fieldValue2.Value, fieldValue1.Value, "Poll RAS");
                                // The exclusion is recorded only when a change was logged. Equal
                                // values add no exclusion.
                                AddExcludeProp("V8ControllerOptions PolledRas");
                            }
                        }
                        fieldValue1 = FindValueHelper(xptPropValuesTokens, ".LcdRas");
                        fieldValue2 = FindValueHelper(actPropValuesTokens, ".LcdRas");
                        if (fieldValue1 != null && fieldValue2 != null)
                        {
                            if (fieldValue1 != fieldValue2)
                            {
                                var flags = new Dictionary<byte, string>();
                                for (byte i = 0; i < 16; i++)
                                {
                                    flags.Add(i, "RAS LCD fitted " + (i + 1));
                                }
                                AddFlagsChangesLogCompact(flags, fieldValue2.Value, fieldValue1.Value, "RAS LCD fitted");
                                AddExcludeProp("V8ControllerOptions LcdRas");
                            }
                        }
                        fieldValue1 = FindValueHelper(xptPropValuesTokens, ".EgressRas");
                        fieldValue2 = FindValueHelper(actPropValuesTokens, ".EgressRas");
                        if (fieldValue1 != null && fieldValue2 != null)
                        {
                            if (fieldValue1 != fieldValue2)
                            {
                                var flags = new Dictionary<byte, string>();
                                for (byte i = 0; i < 16; i++)
                                {
                                    flags.Add(i, "RAS egress input " + (i + 1));
                                }
                                AddFlagsChangesLogCompact(flags, fieldValue2.Value, fieldValue1.Value, "RAS egress input");
                                AddExcludeProp("V8ControllerOptions EgressRas");
                            }
                        }
                        fieldValue1 = FindValueHelper(xptPropValuesTokens, ".ToggleRas");
                        fieldValue2 = FindValueHelper(actPropValuesTokens, ".ToggleRas");
                        if (fieldValue1 != null && fieldValue2 != null)
                        {
                            if (fieldValue1 != fieldValue2)
                            {
                                var flags = new Dictionary<byte, string>();
                                for (byte i = 0; i < 16; i++)
                                {
                                    flags.Add(i, "Toggle RAS " + (i + 1));
                                }
                                AddFlagsChangesLogCompact(flags, fieldValue2.Value, fieldValue1.Value, "Toggle RAS");
                                AddExcludeProp("V8ControllerOptions ToggleRas");
                            }
                        }
                        fieldValue1 = FindValueHelper(xptPropValuesTokens, ".PolledDgp");
                        fieldValue2 = FindValueHelper(actPropValuesTokens, ".PolledDgp");
                        if (fieldValue1 != null && fieldValue2 != null)
                        {
                            if (fieldValue1 != fieldValue2)
                            {
                                var flags = new Dictionary<byte, string>();
                                // Again only 15 DGP labels are built, so a change that touches
                                // only bit 15 still writes an entry, but the two strings look the
                                // same.
                                for (byte i = 0; i < 15; i++)
                                {
                                    flags.Add(i, "Poll DGP " + (i + 1));
                                }
                                AddFlagsChangesLogCompact(flags, fieldValue2.Value, fieldValue1.Value, "Poll DGP");
                                AddExcludeProp("V8ControllerOptions PolledDgp");
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handles a flags or enum field that sits under one top-level parent property. The parent
        /// is named by parentKey and matched exactly after Capitalize.
        /// </summary>
        public void HandleFlagsEnums(FlagsEnumsDto flagsEnumsDto, string parentKey)
        {
            Device umsDevice = flagsEnumsDto.UmsDevice;
            DeviceConfig deviceConfig = flagsEnumsDto.DeviceConfig;
            CreateOrEditDeviceDto input = flagsEnumsDto.Input;
            string fieldName = flagsEnumsDto.FieldName;
            Dictionary<byte, string> flagsEnums = flagsEnumsDto.FlagsEnums;
            FieldType fieldType = flagsEnumsDto.FieldType;

            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var xpt = JObject.Parse(input.ConfigData.ToString());
                var act = JObject.Parse(deviceConfig.ConfigData);
                // SingleOrDefault gives null when no property has this name. The ?.Value then
                // gives null, and the checks below stop the method.
                var xptParentToken = (Capitalize(xpt).Properties()).SingleOrDefault(p => p.Name == parentKey)?.Value;
                var actParentToken = (Capitalize(act).Properties()).SingleOrDefault(p => p.Name == parentKey)?.Value;
                if (xptParentToken != null && actParentToken != null)
                {
                    // The parent must be an object or an array on both sides. Scalar parents are
                    // ignored.
                    if ((xptParentToken.Type == JTokenType.Object || xptParentToken.Type == JTokenType.Array) && (actParentToken.Type == JTokenType.Object || actParentToken.Type == JTokenType.Array))
                    {
                        if (xptParentToken.Type == JTokenType.Array && actParentToken.Type == JTokenType.Array)
                        {
                            // When both sides are arrays, element-by-element comparison goes to
                            // CompareFlagsOrEnumsInArrays. The log prefix is the JSON path of the
                            // submitted parent property.
                            var dto = new FlagsOrEnumsInArraysDto
                            {
                                ParentFieldName = ((JProperty)xptParentToken.Parent).Path,
                                FieldName = fieldName,
                                ActParentToken = actParentToken,
                                XptParentToken = xptParentToken,
                                FlagsEnums = flagsEnums,
                                FieldType = fieldType
                            };
                            CompareFlagsOrEnumsInArrays(dto);
                        }
                        else if (xptParentToken.Type == JTokenType.Object && actParentToken.Type == JTokenType.Object)
                        {
                            if (xptParentToken[fieldName] != null && actParentToken[fieldName] != null)
                            {
                                // Both values are read as int. A token that cannot be converted to
                                // int makes Value<int> throw.
                                var xptValue = xptParentToken[fieldName].Value<int>();
                                var actValue = actParentToken[fieldName].Value<int>();

                                if (xptValue != actValue)
                                {
                                    if (fieldType == FieldType.FLAGS)
                                    {
                                        // LocalInterlocks is the one field shown in compact
                                        // numbered form, under the localized "InterlockDoors"
                                        // label. The flag labels in flagsEnums are used only to
                                        // decide which bits exist.
                                        if (fieldName == "LocalInterlocks")
                                        {
                                            AddFlagsChangesLogCompact(flagsEnums, actValue, xptValue, _localizationSource.GetString("InterlockDoors"));
                                        }
                                        else
                                        {
                                            // Other flag fields go through an AddFlagsChangesLog
                                            // overload that takes the stored value first and the
                                            // submitted value second.
                                            AddFlagsChangesLog(flagsEnums, actValue, xptValue);
                                        }
                                    }
                                    else
                                    {
                                        // For enums, the log name is the parent path plus the
                                        // field name, the same string used for the exclusion
                                        // below.
                                        AddEnumsChangesLog(flagsEnums, actValue, xptValue, ((JProperty)xptParentToken.Parent).Path + " " + fieldName);
                                    }
                                    AddExcludeProp(((JProperty)xptParentToken.Parent).Path + " " + fieldName);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handles a field two levels down: top-level property Item1, then child object Item2, then
        /// fieldName. For array parents, the whole key pair goes to CompareFlagsOrEnumsInArrays.
        /// </summary>
        public void HandleFlagsEnums(FlagsEnumsDto flagsEnumsDto, Tuple<string, string> parentKeys)
        {
            Device umsDevice = flagsEnumsDto.UmsDevice;
            DeviceConfig deviceConfig = flagsEnumsDto.DeviceConfig;
            CreateOrEditDeviceDto input = flagsEnumsDto.Input;
            string fieldName = flagsEnumsDto.FieldName;
            Dictionary<byte, string> flagsEnums = flagsEnumsDto.FlagsEnums;
            FieldType fieldType = flagsEnumsDto.FieldType;

            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var xpt = JObject.Parse(input.ConfigData.ToString());
                var act = JObject.Parse(deviceConfig.ConfigData);
                var xptItem1Property = (Capitalize(xpt).Properties()).SingleOrDefault(p => p.Name == parentKeys.Item1);
                var actItem1Property = (Capitalize(act).Properties()).SingleOrDefault(p => p.Name == parentKeys.Item1);
                // Unlike the single-key overload, a missing Item1 on either side ends the method
                // early with an explicit return.
                if (xptItem1Property == null || actItem1Property == null)
                {
                    return;
                };
                var xptParentToken = xptItem1Property.Value;
                var actParentToken = actItem1Property.Value;
                if ((xptParentToken.Type == JTokenType.Object || xptParentToken.Type == JTokenType.Array) && (actParentToken.Type == JTokenType.Object || actParentToken.Type == JTokenType.Array))
                {
                    if (xptParentToken.Type == JTokenType.Array && actParentToken.Type == JTokenType.Array)
                    {
                        var dto = new FlagsOrEnumsInArraysDto
                        {
                            ParentFieldName = $"{parentKeys.Item1} {parentKeys.Item2}",
                            FieldName = fieldName,
                            ActParentToken = actParentToken,
                            XptParentToken = xptParentToken,
                            FlagsEnums = flagsEnums,
                            FieldType = fieldType,
                            ParentKeys = parentKeys
                        };
                        CompareFlagsOrEnumsInArrays(dto);
                    }
                    else if (xptParentToken.Type == JTokenType.Object && actParentToken.Type == JTokenType.Object)
                    {
                        // The stored JSON is read with the key "DOTLRelay" when Item2 is
                        // "DotlRelay", and the submitted JSON keeps Item2 unchanged. For example,
                        // Item2 "DotlRelay" reads xpt[..]["DotlRelay"][field] against
                        // act[..]["DOTLRelay"][field].
                        var actualKey = parentKeys.Item2 == "DotlRelay" ? "DOTLRelay" : parentKeys.Item2;
                        // The null-conditional indexers make a missing child object or field on
                        // either side skip the comparison without throwing.
                        if (xptParentToken[parentKeys.Item2]?[fieldName] != null && actParentToken[actualKey]?[fieldName] != null)
                        {
                            var xptValue = xptParentToken[parentKeys.Item2][fieldName].Value<int>();
                            var actValue = actParentToken[actualKey][fieldName].Value<int>();

                            if (xptValue != actValue)
                            {
                                if (fieldType == FieldType.FLAGS)
                                {
                                    // The flag log, the enum log and the exclusion key all use the
                                    // same three-part name: "Item1 Item2 fieldName".
                                    AddFlagsChangesLog(flagsEnums, actValue, xptValue, $"{parentKeys.Item1} {parentKeys.Item2} {fieldName}");
                                }
                                else
                                {
                                    AddEnumsChangesLog(flagsEnums, actValue, xptValue, $"{parentKeys.Item1} {parentKeys.Item2} {fieldName}");
                                }
                                AddExcludeProp($"{parentKeys.Item1} {parentKeys.Item2} {fieldName}");
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds the parent by its position in the Capitalize-d property list, not by name. It
        /// assumes both JSON documents list their top-level properties in the same order.
        /// </summary>
        public void HandleFlagsEnums(FlagsEnumsDto flagsEnumsDto, int parentIdx)
        {
            Device umsDevice = flagsEnumsDto.UmsDevice;
            DeviceConfig deviceConfig = flagsEnumsDto.DeviceConfig;
            CreateOrEditDeviceDto input = flagsEnumsDto.Input;
            string fieldName = flagsEnumsDto.FieldName;
            Dictionary<byte, string> flagsEnums = flagsEnumsDto.FlagsEnums;
            FieldType fieldType = flagsEnumsDto.FieldType;

            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var xpt = JObject.Parse(input.ConfigData.ToString());
                var act = JObject.Parse(deviceConfig.ConfigData);
                // An index at or beyond the number of properties makes the list indexer throw
                // ArgumentOutOfRangeException. No bounds check is done here.
                var xptParentToken = (Capitalize(xpt).Properties()).ToList()[parentIdx].Value;
                var actParentToken = (Capitalize(act).Properties()).ToList()[parentIdx].Value;
                // Only object parents are handled here. Array parents at this index are ignored.
                if (xptParentToken.Type == JTokenType.Object && actParentToken.Type == JTokenType.Object)
                {
                    if (xptParentToken[fieldName] != null && actParentToken[fieldName] != null)
                    {
                        var xptValue = xptParentToken[fieldName].Value<int>();
                        var actValue = actParentToken[fieldName].Value<int>();

                        if (xptValue != actValue)
                        {
                            if (fieldType == FieldType.FLAGS)
                            {
                                AddFlagsChangesLog(flagsEnums, actValue, xptValue);
                            }
                            else
                            {
                                // The enum log uses the bare field name, but the exclusion below
                                // uses "path fieldName". The two strings differ for the same
                                // field.
                                AddEnumsChangesLog(flagsEnums, actValue, xptValue, fieldName);
                            }
                            AddExcludeProp(((JProperty)xptParentToken.Parent).Path + " " + fieldName);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handles a flags or enum field stored directly as a top-level property. The name is
        /// matched case-insensitively, and the values are compared as long.
        /// </summary>
        public void HandleFlagsEnums(FlagsEnumsDto flagsEnumsDto)
        {
            Device umsDevice = flagsEnumsDto.UmsDevice;
            DeviceConfig deviceConfig = flagsEnumsDto.DeviceConfig;
            CreateOrEditDeviceDto input = flagsEnumsDto.Input;
            string flagsName = flagsEnumsDto.FieldName;
            Dictionary<byte, string> flagsEnums = flagsEnumsDto.FlagsEnums;
            FieldType fieldType = flagsEnumsDto.FieldType;

            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                var xpt = JObject.Parse(input.ConfigData.ToString());
                var act = JObject.Parse(deviceConfig.ConfigData);
                var xptProperties = (Capitalize(xpt).Properties()).ToList();
                var actProperties = (Capitalize(act).Properties()).ToList();
                var xptProp = xptProperties.Find(p => p.HasValues && p.Name.ToLower() == flagsName.ToLower());
                var actProp = actProperties.Find(p => p.HasValues && p.Name.ToLower() == flagsName.ToLower());
                // The condition reads both values as long and compares them before the log is
                // written. Equal values, or a missing property on either side, produce no log and
                // no exclusion.
                if (xptProp != null && actProp != null && xptProp.HasValues && actProp.HasValues && xptProp.Value.Value<long>() != actProp.Value.Value<long>())
                {
                    var xptValue = xptProp.Value.Value<long>();
                    var actValue = actProp.Value.Value<long>();
                    if (fieldType == FieldType.FLAGS)
                    {
                        // These two names need an exact-case match. Their flag entries are logged
                        // with the field name as a prefix, while other flag fields use bare
                        // labels.
                        if (flagsName == "ShuntInputs" || flagsName == "InterlockInputs")
                        {
                            AddFlagsChangesLog(flagsEnums, actValue, xptValue, flagsName);
                        }
                        else
                        {
                            AddFlagsChangesLog(flagsEnums, actValue, xptValue);
                        }
                    }
                    else
                    {
                        // The CommsMessage enum is logged under the fixed text "Contact ID" rather
                        // than its own field name.
                        if (flagsName == "CommsMessage")
                        {
                            AddEnumsChangesLog(flagsEnums, actValue, xptValue, "Contact ID");
                        }
                        else
                        {
                            AddEnumsChangesLog(flagsEnums, actValue, xptValue, flagsName);
                        }
                    }
                    // Here the exclusion key is only the field name as given by the caller, with
                    // no parent path.
                    AddExcludeProp(flagsName);
                }
            }
        }
        /// <summary>
        /// Joins the 1-based numbers of the set bits with commas and no spaces, in the dictionary's
        /// enumeration order. For example, val 10 (bits 1 and 3) gives "2,4". It returns null when
        /// no listed bit is set, so callers replace null with "".
        /// </summary>
        public string BuildCompactFlagString(Dictionary<byte, string> flags, int val)
        {
            string flagString = null;
            foreach (var flag in flags)
            {
                // The shift is on an int, and C# uses only the low five bits of the shift count.
                // Keys must therefore stay below 32, or the test checks the wrong bit.
                if ((val & (1 << flag.Key)) != 0)
                {
                    if (flagString == null)
                        flagString = (flag.Key + 1).ToString();
                    else
                        flagString += "," + (flag.Key + 1).ToString();
                }
            }
            return flagString;
        }
        /// <summary>
        /// Works like the compact builder but joins the flag labels with ", ". For example, val 6
        /// with labels {1:"A",2:"B"} gives "A, B", and a value with no matching bits gives null.
        /// </summary>
        public string BuildFlagString(Dictionary<byte, string> flags, int val)
        {
            string flagString = null;
            foreach (var flag in flags)
            {
                if ((val & (1 << flag.Key)) != 0)
                {
                    if (flagString == null)
                        flagString = flag.Value;
                    else
                        flagString += ", " + flag.Value;
                }
            }
            return flagString;
        }
        /// <summary>
        /// Used when the stored config has no earlier value. It writes one ChangeLog entry with Old
        /// "None" and the compact list of set bits as New.
        /// </summary>
        public void AddFlagsChangesLogCompact(Dictionary<byte, string> flags, int newFlags, string fieldName)
        {
            var newFlagString = BuildCompactFlagString(flags, newFlags);
            _umsAuditInfo.ChangeLogs.Add(new ChangeLog
            {
                Field = fieldName,
                Old = "None",
                New = newFlagString == null ? "" : newFlagString
            });
        }
        /// <summary>
        /// Writes a single entry that holds the full old and new bit lists, even if only one bit
        /// changed. An empty mask shows as "".
        /// </summary>
        public void AddFlagsChangesLogCompact(Dictionary<byte, string> flags, int oldFlags, int newFlags, string fieldName)
        {
            var oldFlagString = BuildCompactFlagString(flags, oldFlags);
            var newFlagString = BuildCompactFlagString(flags, newFlags);

            _umsAuditInfo.ChangeLogs.Add(new ChangeLog
            {
                Field = fieldName,
                Old = oldFlagString == null ? "" : oldFlagString,
                New = newFlagString == null ? "" : newFlagString
            });
        }
        /// <summary>
        /// Writes one audit entry for every flag in the dictionary, whether or not that bit
        /// changed. Each entry has an empty old value and the bit's meaning in the new value as its
        /// new value. A null newFlags writes nothing.
        /// </summary>
        public void AddFlagsChangesLog(Dictionary<byte, string> flags, long? newFlags, string flagsName = "")
        {
            if (newFlags != null)
            {
                // The localized strings are loaded once before the loop. Flag labels are compared
                // with them to choose the special two-way wording.
                var serverStr = _localizationSource.GetString("Server");
                var clientStr = _localizationSource.GetString("Client");
                var ipOptionsStr = _localizationSource.GetString("IpOptions");
                var serverOrClientStr = _localizationSource.GetString("ServerOrClient");
                var tcpIpStr = _localizationSource.GetString("TcpIp");
                var udpIpStr = _localizationSource.GetString("UdpIp");
                var logicOperatorStr = _localizationSource.GetString("LogicOperator");
                var relayStr = _localizationSource.GetString("Relay");
                var eventFlagStr = _localizationSource.GetString("EventFlag");
                var readerOptionDoorSideStr = _localizationSource.GetString("ReaderOptionDoorSide");
                var doorInsideStr = _localizationSource.GetString("DoorInside");
                var doorOutsideStr = _localizationSource.GetString("DoorOutside");

                foreach (var flag in flags)
                {
                    // With no flagsName, the key is the flag label alone. Otherwise it is the
                    // flagsName, a space, and the label.
                    string key = string.IsNullOrEmpty(flagsName) ? flag.Value : flagsName + " " + flag.Value;
                    if (flag.Value == ipOptionsStr)
                    {
                        // 1L keeps the shift 64-bit, so keys up to 63 test the right bit. For the
                        // IP options flag, a clear bit logs the UDP text and a set bit logs the
                        // TCP text.
                        AddFieldAuditLog(key, "", (newFlags & (1L << flag.Key)) == 0 ? udpIpStr : tcpIpStr);
                    }
                    else if (flag.Value == serverOrClientStr)
                    {
                        // For the server-or-client flag, a clear bit logs the server text and a
                        // set bit logs the client text.
                        AddFieldAuditLog(key, "", (newFlags & (1L << flag.Key)) == 0 ? serverStr : clientStr);
                    }
                    else if (flag.Value == readerOptionDoorSideStr)
                    {
                        // For the reader door-side flag, a clear bit logs the outside text and a
                        // set bit logs the inside text.
                        AddFieldAuditLog(key, "", (newFlags & (1L << flag.Key)) == 0 ? doorOutsideStr : doorInsideStr);
                    }
                    else
                    {
                        // A label that mentions "macro" and ends in " and" or " input type" is
                        // checked in lower case. Such labels get operator or input-type wording
                        // instead of true/false.
                        if (flag.Value.ToLower().Contains("macro") && (flag.Value.ToLower().EndsWith(" and") || flag.Value.ToLower().EndsWith(" input type")))
                        {
                            if (flag.Value.ToLower().EndsWith(" and"))
                            {
                                // The key's "AND" is replaced with the localized logic-operator
                                // label. The value is "OR" for a clear bit and "AND" for a set
                                // bit.
                                AddFieldAuditLog(key.Replace("AND", logicOperatorStr), "", (newFlags & (1L << flag.Key)) == 0 ? "OR" : "AND");
                            }
                            else if (flag.Value.ToLower().EndsWith(" input type"))
                            {
                                // For a macro input type, a clear bit logs the event-flag text and
                                // a set bit logs the relay text.
                                AddFieldAuditLog(key, "", (newFlags & (1L << flag.Key)) == 0 ? eventFlagStr : relayStr);
                            }
                        }
                        else
                        {
                            // Every other flag logs the localized True when its bit is set and
                            // False when it is clear.
                            var trueStr = _localizationSource.GetString("True");
                            var falseStr = _localizationSource.GetString("False");
                            AddFieldAuditLog(key, "", (newFlags & (1L << flag.Key)) == 0 ? falseStr : trueStr);
                        }
                    }
                }
            }
        }
    }
}
