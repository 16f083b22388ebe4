/*
 * Turns the JSON values of alarm control level fields in an audit record into readable strings,
 * which the base group helper then compares. DoTuples walks the old and new arrays element by
 * element and passes each one to DoTuple. DoTuple sends "NacAlarmControlLevels" elements to a
 * builder that joins address, name, timezone, flag and area-list parts, and sends every other
 * field to a lookup of a level name by controller and area. Both paths add (field name, text)
 * tuples to the list they are given. Both paths read the controller id or event uid from
 * _umsAuditInfo, so that state must be filled in before any of these methods run.
 */
using Abp.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Auditing
{
    /// <summary>
    /// 同一组内属性差异比较助手
    /// </summary>
    public class AlarmControlLevelAuditHelper : GroupAuditHelper
    {
        public AlarmControlLevelAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {

        }

        /// <summary>
        /// The match is on the exact field name, so any field name other than
        /// "NacAlarmControlLevels", including an unknown one, takes the door path.
        /// </summary>
        protected override async Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JToken content)
        {
            if (parentFieldName == "NacAlarmControlLevels")
            {
                await DoNacAlarmControlLevels(parentFieldName, list, content);
            }
            else
            {
                await DoDoorAlarmControlLevels(parentFieldName, list, content);
            }
        }

        private async Task DoDoorAlarmControlLevels(string parentFieldName, List<Tuple<string, string>> list, JToken content)
        {
            // A null element or any token that is not an integer adds nothing to the list. That
            // side can therefore end up with fewer entries than its source array has elements.
            if (content.Type == JTokenType.Null)
            {
                return;
            }
            if (content.Type == JTokenType.Integer)
            {
                int controllerId = _umsAuditInfo.ControllerId.Value;
                // The area id comes from the device number in the event uid together with the
                // controller id. The level name is then looked up for that controller and area
                // pair.
                var areaId = NacHelper.GetDgpNumberForNac(UidHelper.GetDeviceNumber(_umsAuditInfo.EventUid), controllerId);
                var str = await GetAlarmControlLevelName(controllerId, areaId, content.Value<int>());
                list.Add(new Tuple<string, string>(parentFieldName, str));
            }
        }
        private async Task DoNacAlarmControlLevels(string parentFieldName, List<Tuple<string, string>> list, JToken content)
        {
            // Unlike the door path, this path always adds one tuple. Content with no values yields
            // an empty string rather than no entry.
            StringBuilder sb = new();
            if (content.HasValues)
            {
                if (content["Address"] != null)
                {
                    // Only Address has no leading separator. If Address is missing, the text
                    // starts with a comma; for example, only Name "X" present gives ", Name:X".
                    sb.Append($"Address:{content["Address"]}");
                }
                if (content["Name"] != null)
                {
                    sb.Append($", Name:{content["Name"]}");
                }
                if (content["Timezone"] != null)
                {
                    // The timezone number is replaced by its name for this controller, so
                    // ControllerId must have a value here.
                    var str = await GetTimezoneName(_umsAuditInfo.ControllerId.Value, content["Timezone"].Value<int>());
                    sb.Append($", Timezone:{str}");
                }
                if (content["Flags"] != null)
                {
                    // BuildFlagString may return null, which HandleFlags turns into an empty
                    // string. An empty result drops the whole Flags part, brackets included.
                    var flagsText = HandleFlags(content["Flags"].Value<int>());
                    if (!string.IsNullOrEmpty(flagsText))
                    {
                        sb.Append($", Flags:[{flagsText}]");
                    }
                }
                if (content["AreaControlList"] != null)
                {
                    var arrayValueStr = DoAreaControlList(content["AreaControlList"]);
                    if (!string.IsNullOrEmpty(arrayValueStr))
                    {
                        sb.Append($", AreaControlList:[{arrayValueStr}]");
                    }
                }

            }
            list.Add(new Tuple<string, string>(parentFieldName, sb.ToString()));
        }
        private string HandleFlags(int flags)
        {
            // The map is rebuilt on every call, keyed by each StatusHelper constant cast to byte,
            // with labels read from the localization source at that moment.
            Dictionary<byte, string> statusMapping = new() {
                    { (byte)StatusHelper.AREA_SPECIFIC, _localizationSource.GetString("AlarmGroupOption4")},
                    { (byte)StatusHelper.TCP_CHANGED, _localizationSource.GetString("AlarmGroupOption16") },
                    { (byte)StatusHelper.TC_CHANGED, _localizationSource.GetString("AlarmGroupOption17") },
                    { (byte)StatusHelper.TO_CHANGED, _localizationSource.GetString("AlarmGroupOption18") },
                    { (byte)StatusHelper.TR_CHANGED, _localizationSource.GetString("AlarmGroupOption19") },
                    { (byte)StatusHelper.IGR_CHANGED, _localizationSource.GetString("AlarmGroupOption20") },
                    { (byte)StatusHelper.ARM_CHANGED, _localizationSource.GetString("AlarmGroupOption21") },
                    { (byte)StatusHelper.DISARM_CHANGED, _localizationSource.GetString("AlarmGroupOption22") },
                    { (byte)StatusHelper.TIMED_CHANGED, _localizationSource.GetString("AlarmGroupOption23") },
                    { (byte)StatusHelper.TCP_MENU, _localizationSource.GetString("AlarmGroupOption8") },
                    { (byte)StatusHelper.TC_MENU, _localizationSource.GetString("AlarmGroupOption9") },
                    { (byte)StatusHelper.TO_MENU, _localizationSource.GetString("AlarmGroupOption10") },
                    { (byte)StatusHelper.IGR_MENU, _localizationSource.GetString("AlarmGroupOption12") },
                    { (byte)StatusHelper.ARM_MENU, _localizationSource.GetString("AlarmGroupOption13") },
                    { (byte)StatusHelper.TIMED_MENU, _localizationSource.GetString("AlarmGroupOption15") }
                };

            return BuildFlagString(statusMapping, flags) ?? "";
        }
        private string HandleMenuFlags(int menuFlags)
        {
            return $"{menuFlags}";
        }
        private string DoAreaControlList(JToken jToken)
        {
            // The same approach is used for per-area options: each NacAreaLevelOptions value cast
            // to byte maps to a localized verb.
            Dictionary<byte, string> flagsMapping = new() {
                { (byte)NacAreaLevelOptions.ARM, _localizationSource.GetString("Arm") },
                { (byte)NacAreaLevelOptions.DISARM, _localizationSource.GetString("Disarm") },
                { (byte)NacAreaLevelOptions.TIMED, _localizationSource.GetString("Timed") },
                { (byte)NacAreaLevelOptions.RESET, _localizationSource.GetString("Reset") }
            };
            StringBuilder sb = new StringBuilder();

            // Each child should carry AreaNumber and Flags. A missing AreaNumber prints as empty
            // text.
            foreach (var child in jToken)
            {
                var area = $"{child["AreaNumber"]}";
                var str = BuildFlagString(flagsMapping, child["Flags"].Value<int>()) ?? "";
                // Entries after the first are joined with ", ". Two areas produce "Area 1,
                // <flags>, Area 2, <flags>", so area boundaries are not marked apart from the
                // "Area" word.
                sb.Append((sb.Length == 0 ? "" : ", ") + $"{"Area"} {area}, {str}");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Elements are processed one at a time, in array order. Old results go into oldStrArr and
        /// new results into newStrArr. Door-path nulls add no entry, so positions in the two lists
        /// need not line up with the arrays.
        /// </summary>
        protected override async Task DoTuples(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            foreach (var child in oldArr.Children())
            {
                await DoTuple(parentFieldName, oldStrArr, child);
            }

            foreach (var child in newArr.Children())
            {
                await DoTuple(parentFieldName, newStrArr, child);
            }
        }

        private object PrintStrArr(List<Tuple<string, string>> strArr)
        {
            StringBuilder sb = new();
            foreach (var item in strArr)
            {
                // Each tuple is written in its default "(Item1, Item2)" form, followed by a CRLF
                // line break.
                sb.Append($"{item}\r\n");
            }
            return sb.ToString();
        }
    }
}
