/*
 * Compares two JSON snapshots of a record and appends readable change entries to the shared
 * _umsAuditInfo change log. DoJsonDiff walks the top-level properties, recursing into nested
 * objects and handing arrays to CompareArrays. CompareArrays either passes an array to a
 * specialised group helper that writes to the same audit info, or flattens its items into labelled
 * string pairs and diffs them. Scalar changes end in AddFieldAuditLog and SecureFieldAuditLog, or
 * in AddDateTimeAuditLog, which mask secret fields, drop values that decrypt alike and format
 * dates in en-AU order. The Add methods record nothing while _umsAuditInfo is null. Further
 * members format dates, spell out a holiday bitmask, and build bit or enum label maps for device
 * config fields before passing them to HandleFlagsEnums.
 */
namespace quadavan.Auditing
{
    using Abp.Localization;
    using Abp.Localization.Sources;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using quadavan.Entities;
    using quadavan.Entities.Dtos;
    using quadavan.ServiceCore.Shared;
    using static quadavan.ServiceCore.Shared.TcUtility;
    public partial class AuditHelper
    {
        /// <summary>
        /// Diffs two JSON object strings one level at a time and turns each differing property into
        /// audit entries. parentName prefixes the field labels so that nested levels read as
        /// "Parent Child". Removed properties are not reported. Added properties are reported only
        /// when their path names the alarm control levels collection. Any exception is caught and
        /// ends this level's diff without an entry, and entries already added stay in the log.
        /// </summary>
        protected virtual void DoJsonDiff(string existing, string modified, string parentName = "")
        {

            try
            {
                var jsonModified = JObject.Parse(modified);
                var jsonExisting = JObject.Parse(existing);

                // Keys on both sides get an upper-case first letter, so camelCase and PascalCase
                // serialisations of the same data line up by path.
                var xptProps = Capitalize(jsonModified).Properties().ToList();
                var actProps = Capitalize(jsonExisting).Properties().ToList();

                // Pairs properties that have the same path, ignoring case, and keeps only pairs
                // whose text differs after CRLF removal, compared case-insensitively. A change
                // only in letter case or line endings therefore gives no entry. Values are JToken
                // text, so nested objects and arrays arrive here as JSON strings.
                var changelogsToUpdate = (from existingProp in actProps
                                          from modifiedProp in xptProps
                                          where string.Equals(modifiedProp.Path, existingProp.Path, StringComparison.OrdinalIgnoreCase)
                                          where !string.Equals(modifiedProp.Value!.ToString().Replace("\r\n", ""), existingProp.Value!.ToString().Replace("\r\n", ""), StringComparison.OrdinalIgnoreCase)
                                          select new ChangeLog
                                          {
                                              // Example: parentName "Schedule" and path "Days"
                                              // give the field "Schedule Days". At the top level
                                              // the field is just "Days".
                                              Field = string.IsNullOrEmpty(parentName) ? existingProp.Path : parentName + " " + existingProp.Path,
                                              Old = existingProp.Value!.ToString().Replace("\r\n", ""),
                                              New = modifiedProp.Value!.ToString().Replace("\r\n", "")
                                          }).ToList();

                // A property present only in the modified JSON becomes an entry with a null Old
                // value, but only for the alarm control levels path. Other new properties are
                // ignored.
                var changelogsToAddition = (from modifiedProp in xptProps
                                            where !actProps.Select(existingProp => existingProp.Path.ToLower()).Contains(modifiedProp.Path.ToLower())
                                            where modifiedProp.Path.ToLower().Contains(nameof(EntityNames.NacAlarmControlLevels).ToLower())
                                            select new ChangeLog
                                            {
                                                Field = string.IsNullOrEmpty(parentName) ? modifiedProp.Path : parentName + " " + modifiedProp.Path,
                                                Old = null,
                                                New = modifiedProp.Value!.ToString().Replace("\r\n", "")
                                            }).ToList();
                foreach (var log in changelogsToUpdate.Union(changelogsToAddition))
                {
                    var fieldName = log.Field;

                    // _excludeProp is matched against the full, parent-prefixed label, so an
                    // exclusion must name the field as it appears at this depth.
                    if (!_excludeProp.Contains(fieldName))
                    {
                        // Empty sides of the alarm control levels list become "[]" so that the
                        // array checks below can parse them. The null Old of an addition also
                        // becomes "[]" here.
                        if (fieldName.ToLower().Contains(nameof(EntityNames.NacAlarmControlLevels).ToLower()))
                        {
                            log.Old = string.IsNullOrEmpty(log.Old) ? "[]" : log.Old;
                            log.New = string.IsNullOrEmpty(log.New) ? "[]" : log.New;
                        }

                        // The new semantics of this logic is that
                        // any value other than IsArray or IsJObject is considered a potential ChangeLog and is not thrown away
                        // working on the principle of only allowing excluded fields to be thrown away

                        if (IsArray(log.Old!) || IsArray(log.New!))  // they won't actually both be converted, but don't worry if both old and new values are [].
                        {
                            // if they are both [], then no problem, jarray will convert
                            log.Old = string.IsNullOrEmpty(log.Old) ? "[]" : log.Old;
                            // Both sides are parsed as arrays even when only one of them passed
                            // IsArray. "[]" parses fine, but a side that is a non-array JSON value
                            // makes JArray.Parse throw into the outer catch. Example: Old "[]" and
                            // New "[1,2]" reach CompareArrays with an empty old array. The two
                            // string lists start empty and are filled inside CompareArrays.
                            log.New = string.IsNullOrEmpty(log.New) ? "[]" : log.New;
                            var oldArray = JArray.Parse(log.Old);
                            var newArray = JArray.Parse(log.New);
                            var oldStringArr = new List<Tuple<string, string>>();
                            var newStringArr = new List<Tuple<string, string>>();
                            CompareArrays(fieldName, oldArray, newArray, oldStringArr, newStringArr);
                        }
                        else if (IsJObject(log.Old!) && IsJObject(log.New!))
                        {
                            // Both sides are JSON objects, so the diff recurses with this field's
                            // label as the new prefix.
                            DoJsonDiff(log.Old!, log.New!, log.Field);
                        }
                        else
                        {
                            // this requires that fieldnames not be excluded. Fields should only be excluded here is they represent object name details or date modified or sid / devid
                            if (!IsExcludedForComparison(log.Old!) && !IsExcludedForComparison(log.New!))
                            {
                                // Both sides must pass DateTime.TryParse under the current culture
                                // to be reformatted as dates. Otherwise the raw strings take the
                                // secure field path.
                                if (IsDateTime(log.Old!) && IsDateTime(log.New!))
                                {
                                    AddDateTimeAuditLog(log.Field, log.Old!, log.New!);
                                }
                                else
                                {
                                    // Mixed or non-date scalars go here, and SecureFieldAuditLog
                                    // decides on masking and on whether anything is written.
                                    AddFieldAuditLog(log.Field, log.Old!, log.New!);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Diffs the items of one array property. Known field names go to specialised helpers, each
        /// given the same _umsAuditInfo so their entries land in the same log, and the first
        /// matching check wins. The == checks match only at the top level, because nested calls
        /// pass labels like "Parent Child". The Contains checks also match prefixed labels. Any
        /// other array is flattened into (label, value) pairs, diffed by TrackArrayChanges and
        /// logged here.
        /// </summary>
        protected virtual void CompareArrays(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            if (parentFieldName == "AssignedDoors" || parentFieldName == "AssignedFloors")
            {
                // Passes true for AssignedDoors and false for AssignedFloors.
                var doorGroupAuditHelper = new DoorGroupAuditHelper(_localizationManager, parentFieldName == "AssignedDoors" ? true : false);
                doorGroupAuditHelper.SetUmsAuditInfo(_umsAuditInfo);
                doorGroupAuditHelper.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName == "AssignedAreas")
            {
                var areaGroupAuditHelper = new AreaGroupAuditHelper(_localizationManager);
                areaGroupAuditHelper.SetUmsAuditInfo(_umsAuditInfo);
                areaGroupAuditHelper.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName == "UserDefinedDataDtos")
            {
                var userDefinedGroupAuditHelper = new CustomFieldGroupAuditHelper(_localizationManager);
                userDefinedGroupAuditHelper.SetUmsAuditInfo(_umsAuditInfo);
                userDefinedGroupAuditHelper.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName == "MappedInputs" || parentFieldName == "MappedOutputs")
            {
                var mappedInputsOutputsAuditHelper = new MappedInputsOutputsAuditHelper(_localizationManager);
                mappedInputsOutputsAuditHelper.SetUmsAuditInfo(_umsAuditInfo);
                mappedInputsOutputsAuditHelper.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName == "OverrideTz" || parentFieldName == "LowSecurityTz")
            {
                var UserDefinedTzAuditHelperInstance = new UserDefinedTzAuditHelper(_localizationManager);
                UserDefinedTzAuditHelperInstance.SetUmsAuditInfo(_umsAuditInfo);
                UserDefinedTzAuditHelperInstance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            // This check comes before the other Contains checks, and "NacAlarmControlLevels" also
            // contains this text. Plain and Nac alarm control level arrays therefore both go to
            // this helper.
            if (parentFieldName.Contains("AlarmControlLevels"))
            {
                var instance = new AlarmControlLevelAuditHelper(_localizationManager);
                instance.SetUmsAuditInfo(_umsAuditInfo);
                instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName.Contains(nameof(EntityNames.NacLiftControlLevels)))
            {
                var instance = new LiftControlLevelAuditHelper(_localizationManager);
                instance.SetUmsAuditInfo(_umsAuditInfo);
                instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName.Contains(nameof(EntityNames.NacInputMappings)))
            {
                var instance = new NacInputMappingsAuditHelper(_localizationManager);
                instance.SetUmsAuditInfo(_umsAuditInfo);
                instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName.Contains(nameof(EntityNames.NacOutputMappings)))
            {
                var instance = new NacOutputMappingsAuditHelper(_localizationManager);
                instance.SetUmsAuditInfo(_umsAuditInfo);
                instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName == "NacAssignedRases")
            {
                var instance = new NacAssignedRasAuditHelper(_localizationManager);
                instance.SetUmsAuditInfo(_umsAuditInfo);
                instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName == "NacAssignedDgps")
            {
                var instance = new NacAssignedDgpAuditHelper(_localizationManager);
                instance.SetUmsAuditInfo(_umsAuditInfo);
                instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            if (parentFieldName == "NacRegions")
            {
                var instance = new NacRegionAuditHelper(_localizationManager);
                instance.SetUmsAuditInfo(_umsAuditInfo);
                instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                return;
            }
            // Landing floors and areas are handled by the Handle4DCDoor methods instead of a
            // separate helper object.
            if (parentFieldName == nameof(EntityNames.LandingFloors))
            {
                Handle4DCDoorLandingFloors(parentFieldName, oldArr, newArr);
                return;
            }
            if (parentFieldName == "Areas")
            {
                Handle4DCDoorAreas(parentFieldName, oldArr, newArr);
                return;
            }

            // the handling of one or the other being Jarray and the other not hinged upon behaving differently with HolidayTypes, and Days.

            foreach (var item in oldArr.Concat(newArr))
            {
                // The first item that is a JValue or a JObject decides the conversion for both
                // arrays, and the loop stops there. Items of other kinds, such as nested arrays,
                // are passed over in this search. If no such item exists, both lists stay as they
                // were passed in.
                if (item is JValue)
                {
                    ConvertToStringArrayFromJValues(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                    break;
                }

                if (item is JObject)
                {
                    ConvertToStringArrayFromJObjects(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
                    break;
                }
            }
                
            // Each of the three outputs is null-checked below before use.
            TrackArrayChanges(oldStrArr, newStrArr, out var indexChanges, out var added, out var removed);

            if (added != null)
            {
                foreach (var item in added)
                {
                    // Added items log "None" as the old value, and removed items below log "None"
                    // as the new value.
                    AddFieldAuditLog(parentFieldName + " " + item.Item1, "None", item.Item2);
                }
            }

            if (removed != null)
            {
                foreach (var item in removed)
                {
                    AddFieldAuditLog(parentFieldName + " " + item.Item1, item.Item2, "None");
                }
            }

            if (indexChanges != null)
            {
                foreach (var indexChange in indexChanges)
                {
                    var old = indexChange.Item1;
                    var new_ = indexChange.Item2;


                    // If either side of a paired change is a JSON object, it is diffed property by
                    // property under the parent name plus the old item's label, rather than logged
                    // as one string.
                    if (IsJObject(old.Item2) || IsJObject(new_.Item2))
                    {
                        DoJsonDiff(old.Item2, new_.Item2, parentFieldName + " " + old.Item1);
                    }
                    else
                    {
                        string? name = parentFieldName;

                        // Floor relay labels are already complete names built from the Floor and
                        // Relay resource strings and a 1-based position. They replace the parent
                        // name instead of being appended to it.
                        if (parentFieldName == nameof(EntityNames.FloorRelays))
                        {
                            name = old.Item1;
                        }
                        else
                        {
                            var pattern = @"\(Index \[\d+\]\) "; // old.Item1 may have an additional index (Index [0])
                            var modifiedStr = Regex.Replace(old.Item1, pattern, "");
                            // Example: label "Days" under parent "Days" stays "Days", while label
                            // "SIM 1 Number" under parent "SimsData" becomes "SimsData SIM 1
                            // Number".
                            name = modifiedStr == parentFieldName ? parentFieldName : parentFieldName + " " + modifiedStr;
                        }
                        AddFieldAuditLog(name ?? "", old.Item2, new_.Item2);
                    }
                }
            }
        }

        // HANDLE ARRAY RESULTED FROM JOBJECT INCLUDING nested properties
        private void ConvertToStringArrayFromJObjects(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            // Both arrays are flattened by the same rules so that their labels can be matched.
            ConvertFromJObjects(parentFieldName, oldArr, oldStrArr);
            ConvertFromJObjects(parentFieldName, newArr, newStrArr);
        }

        /// <summary>
        /// Flattens an array of objects into one (label, value) pair per property, in item order.
        /// The item position comes from IndexOf over the whole array, so non-object items are
        /// counted too. A property is skipped when any _excludeProp entry contains both the parent
        /// field name and the property name as substrings, so a short property name can also be
        /// caught by a longer entry.
        /// </summary>
        private void ConvertFromJObjects(string parentFieldName, JArray arr, List<Tuple<string, string>> strArr)
        {
            foreach (var child in arr.Children<JObject>())
            {
                int index = arr.IndexOf(child);
                var _index = "";
                if (parentFieldName == nameof(EntityNames.SimsData))
                {
                    // For SIM data each label gets a 1-based SIM number. Example: the first item's
                    // "Number" becomes "SIM 1 Number".
                    _index = $"SIM { index + 1 } ";
                }

                foreach (var prop in child.Properties())
                {
                    if (!_excludeProp.Where(e => e.Contains(parentFieldName) && e.Contains(prop.Name)).Any())
                    {
                        // When the object has a Name property, its value prefixes every label
                        // instead, e.g. "Front Door Enabled", and the SIM prefix is not used.
                        if (prop.Parent!["Name"] != null)
                        {
                            strArr.Add(new Tuple<string, string>($"{prop.Parent!["Name"]} {prop.Name}", prop.Value?.ToString()));
                        }
                        else
                        {
                            strArr.Add(new Tuple<string, string>(_index + prop.Name, prop.Value?.ToString()));
                        }
                    }
                }

            }

        }

        // HANDLE ARRAY RESULT FROM JVALUE
        // Shoud be the case that both are Jarray or both are not.
        private void ConvertToStringArrayFromJValues(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            ConvertFromJValues(parentFieldName, oldArr, oldStrArr);
            ConvertFromJValues(parentFieldName, newArr, newStrArr);
        }

        /// <summary>
        /// Flattens an array of plain values into pairs. Each value's exclusion key is "Parent
        /// (Index [n]) Parent" with n 1-based, so the second item of "Days" is excluded by "Days
        /// (Index [2]) Days". Floor relays get a label for each position, and every other value
        /// uses the parent name as its label.
        /// </summary>
        private void ConvertFromJValues(string parentFieldName, JArray arr, List<Tuple<string, string>> strArr)
        {
            foreach (var child in arr.Children<JValue>())
            {
                int index = arr.IndexOf(child);
                if (!_excludeProp.Contains($"{parentFieldName} (Index [{index + 1}]) {parentFieldName}"))
                {
                    var value = child != null ? child.ToString() : "";

                    if (parentFieldName == nameof(EntityNames.FloorRelays))
                    {
                        strArr.Add(new Tuple<string, string>($"{_localizationSource.GetString("Floor")} {index + 1} {_localizationSource.GetString("Relay")}", value));
                    }
                    else
                    {
                        strArr.Add(new Tuple<string, string>(parentFieldName ?? "", value));
                    }

                }
            }
        }

        /// <summary>
        /// Runs the custom field helper directly on the arrays, without the name-based dispatch in
        /// CompareArrays.
        /// </summary>
        public void CompareUserDefinedData(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            var instance = new CustomFieldGroupAuditHelper(_localizationManager);
            instance.SetUmsAuditInfo(_umsAuditInfo);
            instance.CompareArrays(parentFieldName, oldArr, newArr, oldStrArr, newStrArr);
            return;
        }

        /// <summary>
        /// Returns true when DateTime.TryParse accepts the text under the current culture. The
        /// parsed value is discarded.
        /// </summary>
        protected bool IsDateTime(string dateTimeString)
        {
            if (DateTime.TryParse(dateTimeString, out DateTime actual))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Entry point for scalar changes. Nothing is logged without an audit record, and the
        /// ShouldChangePasswordOnNextLogin field is never logged. The values are passed by ref so
        /// SecureFieldAuditLog can rewrite them, but only these parameter copies change, not the
        /// caller's.
        /// </summary>
        public virtual void AddFieldAuditLog(string fieldName, string oldValue, string newValue)
        {
            if (_umsAuditInfo is not null && fieldName != "ShouldChangePasswordOnNextLogin")
            {
                SecureFieldAuditLog(fieldName, ref oldValue, ref newValue);
            }
        }

        /// <summary>
        /// Logs a change between nullable DateTimes only when at least one side has a value and the
        /// two differ. A missing side is shown as "None".
        /// </summary>
        public virtual void AddDateTimeAuditLog(string fieldName, DateTime? oldValue, DateTime? newValue, bool toLocalTime = false)
        {
            if (_umsAuditInfo is not null)
            {
                if (oldValue.HasValue || newValue.HasValue)
                {
                    if (oldValue != newValue)
                    {
                        // Operator precedence makes this (Date and not Time) or LastServiced or
                        // NextServiceDue. Example: "StartDate" is date-only, "StartDateTime" is
                        // not, and "NextServiceDueTime" is date-only.
                        var dateOnly = fieldName.Contains("Date") && !fieldName.Contains("Time") || fieldName.Contains("LastServiced") || fieldName.Contains("NextServiceDue");
                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                        {
                            Field = fieldName,
                            Old = !oldValue.HasValue ? "None" : ApplyDateTimeFormat(oldValue.Value, dateOnly, toLocalTime),
                            New = !newValue.HasValue ? "None" : ApplyDateTimeFormat(newValue.Value, dateOnly, toLocalTime)
                        });
                    }

                }

            }
        }

        /// <summary>
        /// Compares the raw strings, not parsed instants, and then reformats each side with no
        /// local conversion or UTC suffix. A side that fails to parse becomes an empty string
        /// through ApplyDateTimeFormat.
        /// </summary>
        public virtual void AddDateTimeAuditLog(string fieldName, string oldValue, string newValue)
        {
            if (_umsAuditInfo is not null)
            {
                if (!string.IsNullOrEmpty(oldValue) || !string.IsNullOrEmpty(newValue))
                {
                    if (oldValue != newValue)
                    {
                        var dateOnly = fieldName.Contains("Date") && !fieldName.Contains("Time") || fieldName.Contains("LastServiced") || fieldName.Contains("NextServiceDue");
                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                        {
                            Field = fieldName,
                            Old = string.IsNullOrEmpty(oldValue) ? "None" : ApplyDateTimeFormat(oldValue, dateOnly),
                            New = string.IsNullOrEmpty(newValue) ? "None" : ApplyDateTimeFormat(newValue, dateOnly)
                        });
                    }

                }

            }
        }

        /// <summary>
        /// Formats in en-AU day/month/year order, and ToLocalTime treats an Unspecified kind as
        /// UTC. The concatenation belongs to the false branch of the conditional. Only the full
        /// date-time format can get the " UTC" suffix, and only when no local conversion was asked
        /// for. Date-only output never has a suffix.
        /// </summary>
        public static string ApplyDateTimeFormat(DateTime dateTime, bool dateOnly, bool toLocalTime)
        {
            DateTime dateTimeToDisplay = toLocalTime ? dateTime.ToLocalTime() : dateTime;
            var ci = new System.Globalization.CultureInfo("en-AU");
            return dateTimeToDisplay.ToString(dateOnly ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm:ss" + (toLocalTime ? "" : " UTC"), ci);
        }

        /// <summary>
        /// Parses under the current culture and reprints in en-AU order with no time-zone change.
        /// Unparseable input returns an empty string.
        /// </summary>
        public static string ApplyDateTimeFormat(string dateTimeString, bool dateOnly = false)
        {
            if (DateTime.TryParse(dateTimeString, out DateTime actual))
            {
                var ci = new System.Globalization.CultureInfo("en-AU");
                return actual.ToString(dateOnly ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm:ss", ci);
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses the text, converts it to the server's local time and formats it, with the format
        /// defaulting to date only. Unparseable input returns an empty string.
        /// </summary>
        public static string ApplyDateTimeFormatLocalTime(string dateTimeString, string format = null)
        {
            if (DateTime.TryParse(dateTimeString, out DateTime actual))
            {
                var ci = new System.Globalization.CultureInfo("en-AU");
                if (string.IsNullOrEmpty(format))
                {
                    format = "dd/MM/yyyy";
                }
                return actual.ToLocalTime().ToString(format, ci);
            }
            return string.Empty;
        }
        /// <summary>
        /// Formats dateTime as given, with no time-zone conversion of its own. The format defaults
        /// to date only.
        /// </summary>
        public static string ApplyDateTimeFormatLocalTime(DateTime dateTime,  string format = null)
        {
            var ci = new System.Globalization.CultureInfo("en-AU");
            if (string.IsNullOrEmpty(format))
            {
                format = "dd/MM/yyyy";
            }
            return dateTime.ToString(format, ci);
        }

        /// <summary>
        /// Decides how a scalar change appears in the log and writes it. Credential ids are never
        /// logged. Values that decrypt to the same non-null text are dropped as unchanged. Fields
        /// whose names match the secret list are logged as "*" on both sides. Any other field is
        /// logged only when its raw strings differ, and an empty side shows as "None". Unlike the
        /// Add methods, it does not check _umsAuditInfo for null.
        /// </summary>
        public void SecureFieldAuditLog(string fieldName, ref string oldValue, ref string newValue)
        {
            bool apply_str_cmp = false;
            var fieldNameLwr = fieldName.ToLower();

            if (fieldNameLwr.Contains("credential id"))
            {
                oldValue = null;
                newValue = null;
            }
            else
            {
                string decryptedOldVal = CryptoPrivate.DecryptCypherText(oldValue);
                // Only the new value falls back to its raw text when decryption yields null. A
                // null decrypted old value keeps the discard branch from matching.
                string decryptedNewVal = CryptoPrivate.DecryptCypherText(newValue) ?? newValue;
                if (decryptedOldVal == decryptedNewVal && decryptedOldVal != null && decryptedNewVal != null && !string.IsNullOrEmpty(oldValue) && !string.IsNullOrEmpty(newValue))
                {
                    // Discard
                    oldValue = null;
                    newValue = null;
                }
                // Encrypted fields and where need decryption
                else if (fieldNameLwr.Contains("pincode") ||
                    fieldNameLwr.Contains("cardnumber") ||
                    fieldNameLwr.Contains("rawdata") ||
                    fieldNameLwr.Contains("password") ||
                    fieldNameLwr.Contains("passcode") ||
                    fieldNameLwr.Contains("encryptionkey") ||
                    fieldNameLwr.Contains("enckey") ||
                    fieldNameLwr.Contains("secret"))
                {
                    // apply_str_cmp stays false here, so the "*" pair is logged even though both
                    // sides are equal. Example: a password change is recorded as "*" to "*".
                    oldValue = "*";
                    newValue = "*";
                }
                else
                {
                    apply_str_cmp = true;
                }
            }

            // When both sides are null or empty, as for credential ids and discarded values, no
            // entry is written.
            if (!string.IsNullOrEmpty(oldValue) || !string.IsNullOrEmpty(newValue))
            {
                // Could be a value type that doesn't require decryption / unencrypted strings
                if (!apply_str_cmp || (apply_str_cmp && oldValue != newValue))
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                    {
                        Field = fieldName,
                        Old = string.IsNullOrEmpty(oldValue) ? "None" : oldValue,
                        New = string.IsNullOrEmpty(newValue) ? "None" : newValue
                    });
                }

            }

        }

        /// <summary>
        /// Builds a label such as "H1 H3 " from an 8-bit holiday mask. For i from 1 to 8 it asks
        /// IsBitSet about position i-1 and appends "H{i} " when the bit is set. The result keeps a
        /// trailing space, and a mask with no set positions gives an empty string.
        /// </summary>
        public static string ConvertHolidayTypesToString(byte holidayTypes)
        {
            string holidays = "";
            for (int i = 1; i <= 8; i++)
            {
                if (ServiceCore.Shared.TcUtility.IsBitSet(holidayTypes, i - 1))
                {
                    holidays += $"H{i} ";
                }
            }
            return holidays;
        }

        /// <summary>
        /// Returns a copy with the first letter of every key upper-cased, recursing into nested
        /// objects and into objects inside arrays. Arrays nested in arrays and scalar values are
        /// copied unchanged. Keys that differ only in the case of their first letter collapse to
        /// one key, and the later value wins. An empty key throws at key[0].
        /// </summary>
        public static JObject Capitalize(JObject obj)
        {
            JObject newObj = new JObject();
            foreach (var property in obj)
            {
                var key = property.Key;
                var newKey = char.ToUpper(key[0]) + key.Substring(1);
                var value = property.Value;
                if (value.Type == JTokenType.Object)
                {
                    newObj[newKey] = Capitalize((JObject)value);
                }
                else if (value.Type == JTokenType.Array)
                {
                    var newArray = new JArray();
                    foreach (var item in (JArray)value)
                    {
                        if (item.Type == JTokenType.Object)
                        {
                            newArray.Add(Capitalize((JObject)item));
                        }
                        else
                        {
                            newArray.Add(item);
                        }
                    }
                    newObj[newKey] = newArray;
                }
                else
                {
                    newObj[newKey] = value;
                }
            }
            return newObj;
        }

        static bool AreEqual(string a, string b)
        {
            return a == b;
        }

        /// <summary>
        /// Two tuples are equal only when both are non-null and their label and value both match by
        /// ordinal string equality.
        /// </summary>
        protected static bool AreEqual(Tuple<string, string> a, Tuple<string, string> b)
        {
            return a != null && b != null && a.Item1 == b.Item1 && a.Item2 == b.Item2;
        }

        /// <summary>
        /// Returns true only for text that parses as a non-empty JSON array. "[]", "" and anything
        /// unparseable give false. "[ ]" with whitespace parses and differs from "[]", so it counts
        /// as an array.
        /// </summary>
        static bool IsArray(string value)
        {
            try
            {
                return JArray.Parse(value).Type == JTokenType.Array && value != "[]" && value != "";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the text parses as a JSON object, and false on any parse failure.
        /// </summary>
        protected static bool IsJObject(string value)
        {
            try
            {
                return JObject.Parse(value).Type == JTokenType.Object;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // whatever remains here needs to be thrown away in undiffs. If we add validation data elswhere, these values may be valid.
        // Empty strings are omitted to maintain backwards compatability with MongoDB audit log entries.
        static bool IsExcludedForComparison(string value) => value == "[]";

        /// <summary>
        /// Handles diff for input shunts
        /// Even though there is no strict checking of lengths, e.g., IsShuntWithLatchedEndValue
        /// it should be understood that you cannot have a bool representation of two bits.
        /// </summary>
        public void HandleInputShuntFlags(CreateOrEditDeviceDto input, Entities.Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Keys are bit positions 0 to 7 of "ShuntFlags", handled as FLAGS, and bit 7 has
                // an empty label. Once device and config are present, input itself must be
                // non-null, since only its ConfigData is checked.
                var flagsEnums = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("DoorOpenCommand") },
                    { (byte)1, _localizationSource.GetString("DoorShuntInAccess") },
                    { (byte)2, _localizationSource.GetString("DoorShuntInSecure") },
                    { (byte)3, _localizationSource.GetString("CancelDoorEvent") },
                    { (byte)4, _localizationSource.GetString("InputHoldEvent") },
                    { (byte)5, _localizationSource.GetString("EntryExitShunt") },
                    { (byte)6, _localizationSource.GetString("ReportDoorOpenClose") },
                    { (byte)7, "" }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ShuntFlags",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto);
            }
        }
        /// <summary>
        /// Same FLAGS handling as the shunt flags, for the "ReportFilter" field. Bits 6 and 7 both
        /// carry the Spare label.
        /// </summary>
        public void HandleUltraSyncNotificationFlags(CreateOrEditDeviceDto input, Entities.Device umsDevice, DeviceConfig deviceConfig)
        {
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                var flagsEnums = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("VideoEvents") },
                    { (byte)1, _localizationSource.GetString("SystemEvents") },
                    { (byte)2, _localizationSource.GetString("PowerEvents") },
                    { (byte)3, _localizationSource.GetString("ArmDisarmEvents") },
                    { (byte)4, _localizationSource.GetString("AlarmEvents") },
                    { (byte)5, _localizationSource.GetString("TraceEvents") },
                    { (byte)6, _localizationSource.GetString("Spare") },
                    { (byte)7, _localizationSource.GetString("Spare")}
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = input,
                    FieldName = "ReportFilter",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.FLAGS
                };

                HandleFlagsEnums(flagsEnumsDto);
            }
        }

        public void HandleBatteryTestEnums(CreateOrEditControllerConfigDto input, Entities.Device umsDevice, DeviceConfig deviceConfig)
        {
            // HandleFlagsEnums takes a device DTO, so the controller config's ConfigData is copied
            // onto a new one. input must be non-null, because this runs before the null checks.
            var dummiInput = new CreateOrEditDeviceDto();
            dummiInput.ConfigData = input.ConfigData;
            if (umsDevice != null && deviceConfig != null && input.ConfigData != null)
            {
                // Here the keys are whole enum values 0 to 4 of "TestFrequency", handled as ENUMS
                // rather than as bit flags.
                var flagsEnums = new Dictionary<byte, string>
                {
                    { (byte)0, _localizationSource.GetString("Disabled") },
                    { (byte)1, _localizationSource.GetString("TestEveryWorkingDay") },
                    { (byte)2, _localizationSource.GetString("TestEveryMonday") },
                    { (byte)3, _localizationSource.GetString("TestOn1stOfEveryMonth") },
                    { (byte)4, _localizationSource.GetString("TestDaily") }
                };

                FlagsEnumsDto flagsEnumsDto = new FlagsEnumsDto
                {
                    UmsDevice = umsDevice,
                    DeviceConfig = deviceConfig,
                    Input = dummiInput,
                    FieldName = "TestFrequency",
                    FlagsEnums = flagsEnums,
                    FieldType = FieldType.ENUMS
                };

                HandleFlagsEnums(flagsEnumsDto);
            }

        }

        /// <summary>
        /// Returns the int value of the first token whose path contains key as a substring, or null
        /// when no token matches. With substring matching, key "Id" also matches a path like
        /// "DeviceId", so list order decides which token wins. The cast throws when the token
        /// cannot convert to int.
        /// </summary>
        private int? FindValueHelper(List<JToken> lst, string key)
        {
            foreach (JToken token in lst)
            {
                if (token.Path.Contains(key))
                {
                    return (int)token;
                }
            }

            return null;
        }
    }
}
