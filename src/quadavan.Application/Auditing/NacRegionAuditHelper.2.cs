/*
 * Flattens a region JSON object into one audit summary line and adds it under parentFieldName.
 * Each limit is written next to its related output: low limit, then the below-low output, and
 * likewise for the high limit and the HSU minimum and maximum. Output text comes from the base
 * helper's HandleNacOutput. RegionFlags and AlarmLevels are shown in brackets. A Timezone number
 * is resolved to a name by awaiting the base helper's GetTimezoneName, which is why this override
 * is async.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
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
            var ContentAstring = new System.Text.StringBuilder();
            if (content is not null && content.HasValues)
            {
                if (content["Address"] is null) { } else { ContentAstring.Append($"Address:{content["Address"]}"); }
                if (content["RegionNumber"] is null) { } else { ContentAstring.Append($", RegionNumber:{content["RegionNumber"]}"); }
                if (content["LowLimit"] is null) { } else { ContentAstring.Append($", LowLimit:{content["LowLimit"]}"); }
                // Appended without a presence check, as are the other HandleNacOutput calls, so
                // the order of these calls fixes where each output's text appears.
                ContentAstring.Append(HandleNacOutput(content, "BelowLowLimitOutput"));
                if (content["HighLimit"] is null) { } else { ContentAstring.Append($", HighLimit:{content["HighLimit"]}"); }
                ContentAstring.Append(HandleNacOutput(content, "HighLimitOutput"));
                if (content["RegionFlags"] is null) { } else { ContentAstring.Append($", RegionFlags:[{HandleRegionFlags(content["RegionFlags"].Value<byte>())}]"); }
                if (content["MinHsuInRegion"] is null) { } else { ContentAstring.Append($", MinHsuInRegion:{content["MinHsuInRegion"]}"); }
                ContentAstring.Append(HandleNacOutput(content, "BelowMinHsuOutput"));
                if (content["MaxHsuInRegion"] is null) { } else { ContentAstring.Append($", MaxHsuInRegion:{content["MaxHsuInRegion"]}"); }
                ContentAstring.Append(HandleNacOutput(content, "MaxHsuOutput"));
                // The key is looked up with this exact spelling, so the JSON must use
                // "HsuWarnngTime" for the value to appear.
                if (content["HsuWarnngTime"] is null) { } else { ContentAstring.Append($", HsuWarnngTime:{content["HsuWarnngTime"]}"); }
                ContentAstring.Append(HandleNacOutput(content, "HsuWarningOutput"));
                ContentAstring.Append(HandleNacOutput(content, "HsuAlarmOutput"));
                if (content["AlarmLevels"] is null) { } else
                {
                    List<string> strings = new List<string>();
                    // Each array element is rendered with ToString and joined with ", ". For
                    // example, [1,3] becomes ", AlarmLevels:[1, 3]".
                    foreach (var item in content["AlarmLevels"])
                    {
                        strings.Add(item.ToString());
                    }
                    ContentAstring.Append($", AlarmLevels:[{string.Join(", ", strings)}]");
                }

                if (content["Timezone"] is null) { } else
                {
                    // This needs _umsAuditInfo to be set with a non-null ControllerId before
                    // DoTuple runs. Otherwise .Value or the member access throws.
                    var tzName = await GetTimezoneName(_umsAuditInfo.ControllerId.Value, content["Timezone"].Value<int>());
                    ContentAstring.Append($", Timezone:{tzName}");
                }
            }
            list.Add(new Tuple<string, string>(parentFieldName, ContentAstring.ToString()));
        }

    }
}
