/*
 * Builds a one-line description of a region entry in an audited JSON group and adds it under the
 * parent field name to the tuple list. Each limit is followed by the text HandleNacOutput produces
 * for its output, so the line reads as a limit and then the output tied to it. Unlike the other
 * group helpers this one is async, because the timezone number is turned into a name through
 * GetTimezoneName, called with the audited controller's id.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace quadavan.Auditing
{
    public class NacRegionAuditHelper : GroupAuditHelper
    {
        public NacRegionAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        protected override async Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            StringBuilder keySB = new StringBuilder();
            if (content != null && content.HasValues)
            {
                if (content["Address"] != null)
                {
                    keySB.Append($"Address:{content["Address"]}");
                }
                if (content["RegionNumber"] != null)
                {
                    keySB.Append($", RegionNumber:{content["RegionNumber"]}");
                }
                if (content["LowLimit"] != null)
                {
                    keySB.Append($", LowLimit:{content["LowLimit"]}");
                }
                // The below-limit output text is appended straight after LowLimit, whether or not
                // LowLimit itself was present.
                keySB.Append(HandleNacOutput(content, "BelowLowLimitOutput"));
                if (content["HighLimit"] != null)
                {
                    keySB.Append($", HighLimit:{content["HighLimit"]}");
                }
                keySB.Append(HandleNacOutput(content, "HighLimitOutput"));
                if (content["RegionFlags"] != null)
                {
                    // The flag byte is expanded by the base class's HandleRegionFlags and wrapped
                    // in square brackets.
                    keySB.Append($", RegionFlags:[{HandleRegionFlags(content["RegionFlags"].Value<byte>())}]");
                }
                if (content["MinHsuInRegion"] != null)
                {
                    keySB.Append($", MinHsuInRegion:{content["MinHsuInRegion"]}");
                }
                keySB.Append(HandleNacOutput(content, "BelowMinHsuOutput"));
                if (content["MaxHsuInRegion"] != null)
                {
                    keySB.Append($", MaxHsuInRegion:{content["MaxHsuInRegion"]}");
                }
                keySB.Append(HandleNacOutput(content, "MaxHsuOutput"));
                if (content["HsuWarnngTime"] != null)
                {
                    keySB.Append($", HsuWarnngTime:{content["HsuWarnngTime"]}");
                }
                keySB.Append(HandleNacOutput(content, "HsuWarningOutput"));
                keySB.Append(HandleNacOutput(content, "HsuAlarmOutput"));
                if (content["AlarmLevels"] != null)
                {
                    List<string> alarmLevels = new List<string>();
                    // Each alarm level token is written in its string form and joined with commas,
                    // so [1, 3] gives "AlarmLevels:[1, 3]".
                    foreach (JToken item in content["AlarmLevels"])
                    {
                        alarmLevels.Add(item.ToString());
                    }
                    keySB.Append($", AlarmLevels:[{string.Join(", ", alarmLevels)}]");
                }
                if (content["Timezone"] != null)
                {
                    // ControllerId must be set on the audit info before this runs, since its Value
                    // is read whenever a Timezone field is present.
                    string timezoneName = await this.GetTimezoneName(this._umsAuditInfo.ControllerId.Value, content["Timezone"].Value<int>());
                    keySB.Append($", Timezone:{timezoneName}");
                }
            }
            list.Add(new Tuple<string, string>(parentFieldName, keySB.ToString()));
        }
    }
}
