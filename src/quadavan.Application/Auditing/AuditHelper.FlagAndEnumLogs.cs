/*
 * Turns changes in device settings that are stored as bit flags or enum codes into per-field audit
 * entries, with every entry written through AddFieldAuditLog and its labels read from
 * _localizationSource. The flag methods walk a dictionary of bit position to label and render each
 * bit as localized text for the old and new values. The enum methods look up a whole value, or a
 * bit range inside one byte of a 64-bit value, in a code-to-label dictionary. The array comparison
 * matches JSON array items between the stored and incoming configuration by a name key and sends
 * new, changed and removed items to those methods. Each of those item labels is also passed to
 * AddExcludeProp.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Dynamic;
using System.Linq;
using Abp.Auditing;
using Abp.Extensions;
using Castle.Core.Logging;
using Newtonsoft.Json.Linq;
using quadavan.Authorization;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Localization;
using quadavan.Security;
using quadavan.ServiceCore.Shared;
using Newtonsoft.Json;
using quadavan.Services;

namespace quadavan.Auditing
{
    public partial class AuditHelper
    {
        /// <summary>
        /// Logs every bit listed in flags as its old state with an empty new value, so a removed
        /// setting shows what each flag was. Nothing is logged when oldFlags is null. Keys are bit
        /// positions; C# masks a long shift count to six bits, so key 64 would test bit 0.
        /// </summary>
        public void AddFlagsRemovedLog(Dictionary<byte, string> flags, long? oldFlags, string flagsName = "")
        {
            if (oldFlags!=null)
            {
                // The label strings are fetched once per call, before the loop, because the
                // per-flag branches compare pair.Value against them by exact string equality.
                var serverStr = _localizationSource.GetString("Server");
                var clientStr = _localizationSource.GetString("Client");
                var ipOptionsVal = _localizationSource.GetString("IpOptions");
                var serverOrClient = _localizationSource.GetString("ServerOrClient");
                var tcpIp = _localizationSource.GetString("TcpIp");
                var udpIp = _localizationSource.GetString("UdpIp");
                var logicOperator = _localizationSource.GetString("LogicOperator");
                var relay = _localizationSource.GetString("Relay");
                var eventFlag = _localizationSource.GetString("EventFlag");
                var readerOptionDoorSide = _localizationSource.GetString("ReaderOptionDoorSide");
                var doorInside = _localizationSource.GetString("DoorInside");
                var doorOutside = _localizationSource.GetString("DoorOutside");
                
                foreach (var pair in flags)
                {
                    // With flagsName "Reader 1" and label "Enabled", the audit field becomes
                    // "Reader 1 Enabled"; without a prefix, the bare label is used.
                    var fieldName = string.IsNullOrEmpty(flagsName) ? pair.Value : $"{flagsName} {pair.Value}";
                    // A clear bit reads as UDP and a set bit as TCP. The continue skips the
                    // generic True/False rendering further down.
                    if (pair.Value == ipOptionsVal)
                    {
                        AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?udpIp:tcpIp, "");
                        continue;
                    }

                    if (pair.Value == serverOrClient)
                    {
                        AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?serverStr:clientStr, "");
                        continue;
                    }
                    
                    if (pair.Value == readerOptionDoorSide)
                    {
                        AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?doorOutside:doorInside, "");
                        continue;
                    }

                    // The macro test is case-insensitive on the label, but it only matches labels
                    // that end in " and" or " input type"; other macro labels fall through to
                    // True/False.
                    if (pair.Value.ToLower().Contains("macro") && (pair.Value.ToLower().EndsWith(" and") || pair.Value.ToLower().EndsWith(" input type")))
                    {
                        if (pair.Value.ToLower().EndsWith(" and"))
                        {
                            // Replace is case-sensitive, so only an uppercase "AND" in the field
                            // name becomes the localized logic-operator word. The values "OR" and
                            // "AND" are literal and are not localized.
                            AddFieldAuditLog(fieldName.Replace("AND",logicOperator), ((oldFlags & (1L << pair.Key))==0)?"OR":"AND", "");
                        }else if (pair.Value.ToLower().EndsWith(" input type"))
                        {
                            AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?eventFlag:relay, "");
                        }

                        continue;
                    }
                    
                    // Fetched on each iteration; any label not caught above is rendered as a plain
                    // boolean.
                    var trueStr = _localizationSource.GetString("True");
                    var falseStr = _localizationSource.GetString("False");
                    AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?falseStr:trueStr, "");
                }
            }
        }
        
        /// <summary>
        /// Logs only the bits whose state differs between oldFlags and newFlags. For example, with
        /// old 0b0101 and new 0b0001, key 2 gives 4 versus 0 and is logged, while key 0 is set on
        /// both sides and is skipped. When one side is null, the call is routed to the new-only or
        /// removed-only path instead.
        /// </summary>
        public void AddFlagsChangesLog(Dictionary<byte, string> flags, long? oldFlags, long? newFlags, string flagsName = "")
        {
            if (oldFlags!=null && newFlags != null)
            {
                var serverStr = _localizationSource.GetString("Server");
                var clientStr = _localizationSource.GetString("Client");
                var ipOptionsVal = _localizationSource.GetString("IpOptions");
                var serverOrClient = _localizationSource.GetString("ServerOrClient");
                var tcpIp = _localizationSource.GetString("TcpIp");
                var udpIp = _localizationSource.GetString("UdpIp");
                var logicOperator = _localizationSource.GetString("LogicOperator");
                var relay = _localizationSource.GetString("Relay");
                var eventFlag = _localizationSource.GetString("EventFlag");
                var readerOptionDoorSide = _localizationSource.GetString("ReaderOptionDoorSide");
                var doorInside = _localizationSource.GetString("DoorInside");
                var doorOutside = _localizationSource.GetString("DoorOutside");
                foreach (var pair in flags)
                {
                    // These are masked values, not booleans, so the comparison below only asks
                    // whether that single bit differs.
                    var oldVal = ((oldFlags & (1L << pair.Key)));
                    var newVal = ((newFlags & (1L << pair.Key)));
                    if (oldVal != newVal)
                    {
                        var fieldName = string.IsNullOrEmpty(flagsName) ? pair.Value : $"{flagsName} {pair.Value}";

                        // The special labels repeat the rendering of AddFlagsRemovedLog, but as an
                        // else-if chain and with a new-value column.
                        if (pair.Value == ipOptionsVal)
                        {
                            AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?udpIp:tcpIp, ((newFlags & (1L << pair.Key))==0)?udpIp:tcpIp);
                        }else if (pair.Value == serverOrClient)
                        {
                            AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?serverStr:clientStr, ((newFlags & (1L << pair.Key))==0)?serverStr:clientStr);
                        }else if (pair.Value == readerOptionDoorSide)
                        {
                            AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?doorOutside:doorInside, ((newFlags & (1L << pair.Key))==0)?doorOutside:doorInside);
                        }else if (pair.Value.ToLower().Contains("macro") && (pair.Value.ToLower().EndsWith(" and") || pair.Value.ToLower().EndsWith(" input type")))
                        {
                            if (pair.Value.ToLower().EndsWith(" and"))
                            {
                                AddFieldAuditLog(fieldName.Replace("AND",logicOperator), ((oldFlags & (1L << pair.Key))==0)?"OR":"AND", ((newFlags & (1L << pair.Key))==0)?"OR":"AND");
                            }else if (pair.Value.ToLower().EndsWith(" input type"))
                            {
                                AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?eventFlag:relay, ((newFlags & (1L << pair.Key))==0)?eventFlag:relay);
                            }
                        }
                        else
                        {
                            var trueStr = _localizationSource.GetString("True");
                            var falseStr = _localizationSource.GetString("False");
                            AddFieldAuditLog(fieldName, ((oldFlags & (1L << pair.Key))==0)?falseStr:trueStr, ((newFlags & (1L << pair.Key))==0)?falseStr:trueStr);
                        }
                    }
                }
            }else if (newFlags != null)
            {
                // Only the new value exists, so it is handed to the overload that takes the new
                // value alone.
                AddFlagsChangesLog(flags, newFlags.Value, flagsName);
            }else if (oldFlags != null)
            {
                // Only the old value exists, so every listed bit is logged as removed.
                AddFlagsRemovedLog(flags, oldFlags.Value, flagsName);
            }

            
        }

        /// <summary>
        /// Logs one entry mapping the old and new codes to their labels. Nothing is written if
        /// either code is missing from flags. The explicit byte cast keeps only the low eight bits
        /// in an unchecked context, so a stored 258 would look up key 2.
        /// </summary>
        public void AddEnumsChangesLog(Dictionary<byte, string> flags, long? oldFlags, long? newFlags, string flagsName)
        {
            if (oldFlags != null && newFlags != null)
            {
                if (flags.ContainsKey((byte)oldFlags) && flags.ContainsKey((byte)newFlags))
                {
                    AddFieldAuditLog(flagsName, flags[(byte)oldFlags],flags[(byte)newFlags]);
                }
            }
            else if (newFlags != null)
            {
                // Resolves to the three-parameter overload below, which logs the new label with an
                // empty old value.
                AddEnumsChangesLog(flags, newFlags.Value, flagsName);
            }else if (oldFlags != null)
            {
                // The new value is null, so the old label is logged against an empty new value;
                // the removed-item path in the array comparison relies on this.
                if (flags.ContainsKey((byte)oldFlags))
                {
                    AddFieldAuditLog(flagsName, flags[(byte)oldFlags],"");
                }
            }
        }
        
        /// <summary>
        /// Logs a newly set enum with an empty old column. A null code, or a code absent from
        /// flags, writes nothing.
        /// </summary>
        public void AddEnumsChangesLog(Dictionary<byte, string> flags, long? newFlags, string flagsName)
        {
            if (newFlags != null)
            {
                if (flags.ContainsKey((byte)newFlags))
                {
                    AddFieldAuditLog(flagsName,"",flags[(byte)newFlags]);
                }
            }
        }
        
        
        /// <summary>
        /// Requires labels for bits 0 to 3. Each side is rendered as four "label relay/event"
        /// strings, and only the strings that differ between old and new are joined with "; ". For
        /// example, if only bit 2 flips from clear to set, the old column shows "X event" and the
        /// new column shows "X relay", where X is flags[2].
        /// </summary>
        private void AddMacroInputTypeFieldChangesLog(Dictionary<byte, string> flags, long oldFlags, long newFlags, string flagsName)
        {
            if (Enumerable.Range(0, 4).All(i => flags.ContainsKey((byte)i)))
            {
                var oldInput = GetMacroInputTypeFieldStrs(flags, oldFlags);
                var newInput = GetMacroInputTypeFieldStrs(flags, newFlags);
                var strLeft = oldInput.Except(newInput).ToList();
                var strRight = newInput.Except(oldInput).ToList();
                AddFieldAuditLog(flagsName, String.Join("; ", strLeft), String.Join("; ", strRight));
            }
        }

        /// <summary>
        /// Always returns exactly four entries, one per bit from 0 to 3, so both sides line up for
        /// the set difference taken by the caller.
        /// </summary>
        private List<string> GetMacroInputTypeFieldStrs(Dictionary<byte, string> flags, long value)
        {
            var strs = new List<string>();
            for (byte i = 0; i < 4; i++)
            {
                if (TcUtility.IsBitSet(value,i))
                {
                    strs.Add(flags[i] + " relay");
                }
                else
                {
                    strs.Add(flags[i] + " event");
                }
            }

            return strs;
        }

        /// <summary>
        /// Needs labels for all eight bits. Like the input-type version, it logs only the terms
        /// present on one side and not the other.
        /// </summary>
        private void AddMacroLogicFieldChangesLog(Dictionary<byte, string> flags, long oldFlags, long newFlags, string flagsName)
        {
            if (Enumerable.Range(0, 8).All(i => flags.ContainsKey((byte)i)))
            {
                var oldLogic = GetMacroLogicFieldStrs(flags, oldFlags);
                var newLogic = GetMacroLogicFieldStrs(flags, newFlags);
                var strLeft = oldLogic.Except(newLogic).ToList();
                var strRight = newLogic.Except(oldLogic).ToList();
                AddFieldAuditLog(flagsName, String.Join("; ", strLeft), String.Join("; ", strRight));
            }
        }
        
        /// <summary>
        /// A set bit contributes its own label. A clear odd bit contributes that position's
        /// localized OR text, and a clear even bit contributes nothing. For example, value 5 gives
        /// flags[0], Or1, flags[2], Or3, Or5 and Or7.
        /// </summary>
        private List<string> GetMacroLogicFieldStrs(Dictionary<byte, string> flags, long value)
        {
            Dictionary<byte, string> orOperators = new Dictionary<byte, string>()
            {
                {1, _localizationSource.GetString("MacroLogic1Or")},
                {3, _localizationSource.GetString("MacroLogic3Or")},
                {5, _localizationSource.GetString("MacroLogic5Or")},
                {7, _localizationSource.GetString("MacroLogic7Or")},
            };

            List<string> strs = new List<string>();
            
            for (byte i = 0; i < 8; i++)
            {
                if (TcUtility.IsBitSet(value,i))
                {
                    strs.Add(flags[i]);
                }
                else if (i%2 == 1)
                {
                    // orOperators only has keys 1, 3, 5 and 7, and this branch only runs for odd
                    // i, so the lookup always finds its key.
                    strs.Add(orOperators[i]);
                }
            }

            return strs;
        }
        
        

        /// <summary>
        /// Only bit 7 of ProtocolId is tracked, under the bus termination label. The work is handed
        /// to HandleFlagsEnums as a FLAGS field, and it is skipped when the device, its config or
        /// the incoming ConfigData is missing.
        /// </summary>
        public void HandleBusConfigFlags(CreateOrEditDeviceDto input, Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                Dictionary<byte, string> protocol = new Dictionary<byte, string>
                {
                    { 7, _localizationSource.GetString("BusTermination") }
                };
                var flagsOrEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = nameof(BusConfigData.ProtocolId),
                    FlagsEnums = protocol,
                    FieldType = FieldType.FLAGS
                };
                HandleFlagsEnums(flagsOrEnumsDto);
            }
        }

        /// <summary>
        /// Returns an Old/New pair for each key whose value differs, using the union of both key
        /// sets. A missing key is treated as "None", so a key that is absent on one side and holds
        /// "None" on the other is not reported.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> CompareValues(Dictionary<string, string> oldValues,
            Dictionary<string, string> newValues)
        {
            var changes = new Dictionary<string, Dictionary<string, string>>();

            // Get all keys from both dictionaries
            var allKeys = oldValues.Keys.Union(newValues.Keys);

            foreach (var key in allKeys)
            {
                string oldValue = oldValues.ContainsKey(key) ? oldValues[key] : "None";
                string newValue = newValues.ContainsKey(key) ? newValues[key] : "None";

                if (oldValue != newValue)
                {
                    changes[key] = new Dictionary<string, string>
                    {
                        { "Old", oldValue },
                        { "New", newValue }
                    };
                }
            }

            return changes;
        }
        
        // Helper function to get the value of a bit range within a specific byte of the 64-bit value
        private static int GetBitsValue(long inputlong, int byteIndex, int startBit, int endBit)
        {
            // For example, with input 0x3C00, byteIndex 1, startBit 2 and endBit 4: byte 1 is 0x3C
            // (0011 1100), shifting right by 2 gives 15, the mask is 7, and the result is 7.
            var inputByte = GetByteValue(inputlong, byteIndex);
            return GetBitsValue(inputByte, startBit, endBit);

        }

        
        // Helper function to get the value of a bit range within a byte
        private static int GetBitsValue(byte inputByte, int startBit, int endBit)
        {
            // Bit positions are inclusive and lie within 0 to 7; a reversed or out-of-range span
            // throws instead of returning a partial value.
            if (startBit < 0 || endBit > 7 || startBit > endBit)
            {
                throw new ArgumentException("Invalid bit range");
            }

            // Create a bitmask for the range [startBit, endBit]
            int mask = ((1 << (endBit - startBit + 1)) - 1);

            // Apply the bitmask and right-shift to get the value in the desired range
            return (inputByte >> startBit) & mask;
        }

        // Helper function to get the value of a specific byte from the 64-bit value
        private static byte GetByteValue(long inputLong, int byteIndex)
        {
            if (byteIndex < 0 || byteIndex > 7)
            {
                throw new ArgumentException("Invalid byte index");
            }

            // Get the byte at the specified index
            int shiftAmount = byteIndex * 8; // Each byte is 8 bits
            // The arithmetic shift of a negative long still yields the right byte, because the
            // mask keeps only the low eight bits.
            return (byte)((inputLong >> shiftAmount) & 0xFFL);
        }

        /// <summary>
        /// Logs an enum that lives in a bit range of one byte inside a numeric config property. The
        /// stored DeviceConfig JSON gives the old value and the incoming DTO gives the new one.
        /// GetBitsValue throws ArgumentException if the DTO carries an invalid byte index or bit
        /// range.
        /// </summary>
        public void HandleEnumsInByteBits(EnumsInByteBitsDto enumsInByteBitsDto)
        {
            var umsDevice = enumsInByteBitsDto.FlagsOrEnumsDto.UmsDevice;
            var deviceConfig = enumsInByteBitsDto.FlagsOrEnumsDto.DeviceConfig;
            var input = enumsInByteBitsDto.FlagsOrEnumsDto.Input;
            var fieldName = enumsInByteBitsDto.FlagsOrEnumsDto.FieldName;
            var flagsEnums = enumsInByteBitsDto.FlagsOrEnumsDto.FlagsEnums;
            var byteIndex = enumsInByteBitsDto.ByteIndex;
            var startBit = enumsInByteBitsDto.StartBit;
            var endBit = enumsInByteBitsDto.EndBit;
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                // The incoming ConfigData is turned to a string and parsed again, so both sides
                // become JObjects whose property names are passed through Capitalize before
                // matching on fieldName.
                var inputConfigData = Newtonsoft.Json.Linq.JObject.Parse(((object)input.ConfigData).ToString());
                var configData = Newtonsoft.Json.Linq.JObject.Parse(deviceConfig.ConfigData);
                var inputProps = Capitalize(inputConfigData).Properties().ToList();
                var configDataProps = Capitalize(configData).Properties().ToList();
                var inputNameProp = inputProps.Find(e => e.HasValues && e.Name == fieldName);
                var nameProp =  configDataProps.Find(e => e.HasValues && e.Name == fieldName);
                
                // Both properties must exist and be non-null, and the whole 64-bit values must
                // differ before the bit range is extracted; equal values log nothing.
                if (inputNameProp != null && nameProp != null && inputNameProp.Value.Type != JTokenType.Null && nameProp.Value.Type != JTokenType.Null && nameProp.Value.Value<long>() != inputNameProp.Value.Value<long>())
                {
                    var oldVal = GetBitsValue(nameProp.Value.To<long>(), byteIndex,startBit, endBit);
                    var newVal =  GetBitsValue(inputNameProp.Value.To<long>(), byteIndex, startBit, endBit);
                    AddEnumsChangesLog(flagsEnums, oldVal, newVal, fieldName);
                }
            }
        }


        /// <summary>
        /// Compares two JSON arrays of named items, where the act token holds the old values and
        /// the xpt token the new ones. Items are matched by GetDeviceNameKey; a key found only in
        /// xpt is logged as new, a shared key as a change, and a key found only in act as removed.
        /// Each logged label is registered with AddExcludeProp.
        /// </summary>
        private void CompareFlagsOrEnumsInArrays(FlagsOrEnumsInArraysDto flagsOrEnumsInArraysDto)
        {
            string parentFieldName = flagsOrEnumsInArraysDto.ParentFieldName;
            string fieldName = flagsOrEnumsInArraysDto.FieldName;
            var actParentToken = flagsOrEnumsInArraysDto.ActParentToken;
            var xptParentToken = flagsOrEnumsInArraysDto.XptParentToken;
            var fieldType = flagsOrEnumsInArraysDto.FieldType;
            var flagsEnums = flagsOrEnumsInArraysDto.FlagsEnums;
            var xptFlagsArray = xptParentToken.Children().ToList();
            var actFlagsArray = actParentToken.Children().ToList();
            // Snapshots of both original lists are taken because actFlagsArray is reassigned
            // first, and xptFlagsArray must still be filtered against the unfiltered act items.
            var xptActBothFlagsArray = new List<JToken>();
            foreach (var act in actFlagsArray)
            {
                xptActBothFlagsArray.Add(act);
            }

            var xptNewFlagsArray = new List<JToken>();
            foreach (var xpt in xptFlagsArray)
            {
                xptNewFlagsArray.Add(xpt);
            }

            // Items that compare equal under Except's default JToken comparer are dropped from
            // both sides before matching by key.
            actFlagsArray = actFlagsArray.Except(xptNewFlagsArray).ToList();
            xptFlagsArray =xptFlagsArray.Except(xptActBothFlagsArray).ToList();
            
            var flagChangesToLog = new List<Tuple<Tuple<string,long>, Tuple<string,long>>>();
            var newRecords = new List<Tuple<string,long>>();
            var subFieldName = fieldName;
            // With ParentKeys, the parent label becomes "Item1 Item2" and each item's value is
            // read from the property named "Item2 fieldName" rather than from fieldName.
            if (flagsOrEnumsInArraysDto.ParentKeys != null)
            {
                parentFieldName = $"{flagsOrEnumsInArraysDto.ParentKeys.Item1??""} {flagsOrEnumsInArraysDto.ParentKeys.Item2??""}";
                subFieldName =  $"{flagsOrEnumsInArraysDto.ParentKeys.Item2??""} {fieldName}";
            }
            foreach (var xpt in xptFlagsArray)
            {
                var newItemKey = GetDeviceNameKey(xpt);
                var act = actFlagsArray.FirstOrDefault(a => GetDeviceNameKey(a) == newItemKey);
                if (act != null)
                {
                    // Each tuple pairs the old value from the act item with the new value from the
                    // xpt item, both tagged with the shared name key.
                    flagChangesToLog.Add(new Tuple<Tuple<string, long>, Tuple<string, long>>(new Tuple<string, long>(newItemKey,act[subFieldName].Value<long>()), new Tuple<string, long>(newItemKey,xpt[subFieldName].Value<long>())));
                }
                else
                {
                    newRecords.Add(new Tuple<string, long>(newItemKey,xpt[subFieldName].Value<long>()));
                }
            }
            
            if (newRecords != null)
            {
                foreach (var val in newRecords)
                {
                    var fieldNameStr = $"{parentFieldName} {val.Item1} {fieldName}";
                    if (fieldType == FieldType.FLAGS)
                    {
                        // These calls pass only the new value, so new items get an entry with an
                        // empty old column.
                        AddFlagsChangesLog(flagsEnums, val.Item2, fieldNameStr);
                    }
                    else
                    {
                        AddEnumsChangesLog(flagsEnums, val.Item2, fieldNameStr);
                    }
                    AddExcludeProp(fieldNameStr);
                }
            }

            if (flagChangesToLog != null)
            {
                foreach (var change in flagChangesToLog)
                {
                    var fieldNameStr = $"{parentFieldName} {change.Item1.Item1} {fieldName}";
                    // Matched items with equal values are not logged, but their label is still
                    // registered with AddExcludeProp below.
                    if (change.Item1.Item2 != change.Item2.Item2)
                    {
                        if (fieldType == FieldType.FLAGS)
                        {
                            AddFlagsChangesLog(flagsEnums, change.Item1.Item2, change.Item2.Item2, fieldNameStr);
                        }
                        else
                        {
                            AddEnumsChangesLog(flagsEnums, change.Item1.Item2, change.Item2.Item2, fieldNameStr);
                        }
                    }

                    AddExcludeProp(fieldNameStr);
                }
            }

            // Removed items are the remaining act items whose name key appears nowhere among the
            // remaining xpt items.
            var removedArray = actFlagsArray.Where<JToken>(a => !xptFlagsArray.Any(x => GetDeviceNameKey(x) == GetDeviceNameKey(a))).ToList();
            if (removedArray != null)
            {
                foreach (var removedItem in removedArray)
                {
                    var fieldNameStr = $"{parentFieldName} {GetDeviceNameKey(removedItem)} {fieldName}";
                    if (fieldType == FieldType.FLAGS)
                    {
                        AddFlagsRemovedLog(flagsEnums, removedItem[subFieldName].Value<long>(), fieldNameStr);
                    }
                    else
                    {
                        // Passing null as the new value makes AddEnumsChangesLog log the old label
                        // against an empty new value.
                        AddEnumsChangesLog(flagsEnums, removedItem[subFieldName].Value<long>(),null, fieldNameStr);
                    }
                    AddExcludeProp(fieldNameStr);
                }
            }
        }

        /// <summary>
        /// Items that have a SimAuthentication property get their key from
        /// GetSimAuthenticationNameKey. Otherwise the key is the Name string, or an empty string
        /// when Name is absent, so all unnamed items share the key "".
        /// </summary>
        private string GetDeviceNameKey(JToken token)
        {
            if (token["SimAuthentication"] != null)
            {
                return GetSimAuthenticationNameKey(token);
            }

            var name = "";
            if (token["Name"] != null)
            {
                name = token["Name"].Value<string>();
            }

            return name;
        }
    }
}
