/*
 * Formats an area-group JSON entry as one localized audit line. DoTuple takes the Area, Arm,
 * Disarm, Reset and Timed values from content and appends a (parentFieldName, text) tuple to list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Localization;
using AutoMapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using quadavan.Localization;

namespace quadavan.Auditing;

public class AreaGroupAuditHelper : GroupAuditHelper
{
    public AreaGroupAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
    {
    }

    protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
    {
        // First throws if any of these six properties is missing, so content must carry all of
        // them.
        var assigned = content.Properties().First(p => p.Name == "Assigned");
        var area = content.Properties().First(p => p.Name == "Area");
        var arm = content.Properties().First(p => p.Name == "Arm");
        var disarm = content.Properties().First(p => p.Name == "Disarm");
        var reset = content.Properties().First(p => p.Name == "Reset");
        var timed = content.Properties().First(p => p.Name == "Timed");
        // Each value follows its label, which is looked up by key. For Area 2 and Arm True, the
        // text starts "<Area label> 2, <Arm label> True", and the parts are joined by commas.
        list.Add(new Tuple<string, string>(parentFieldName,
            $"{_localizationSource.GetString("Area")} {area.Value}, {_localizationSource.GetString("Arm")} {arm.Value}, {_localizationSource.GetString("Disarm")} {disarm.Value}, {_localizationSource.GetString("Reset")} {reset.Value}, {_localizationSource.GetString("Timed")} {timed.Value}"));
        return Task.CompletedTask;
    }
}
