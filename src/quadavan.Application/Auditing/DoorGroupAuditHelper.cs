using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Localization;
using Newtonsoft.Json.Linq;

namespace quadavan.Auditing;

/// <summary>
/// Audit of door groups and access level groups (doors) or floor and elevator groups (floors):
/// each assigned item of the group's configuration (ItemNo, Timezone) becomes one line
/// "Door 3, Timezone Office hours" (or "Floor 3, ..."), matched between old and new by the text
/// before the first comma, so a changed timezone is logged as an update of that door or floor.
/// </summary>
public class DoorGroupAuditHelper : GroupAuditHelper
{
    private readonly bool _isDoor;

    public DoorGroupAuditHelper(ILocalizationManager localizationManager, bool isDoor) : base(localizationManager)
    {
        _isDoor = isDoor;
    }

    protected override async Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
    {
        var itemNo = content.Properties().First(p => string.Equals(p.Name, "ItemNo", StringComparison.OrdinalIgnoreCase)).Value.Value<int>();
        var timezone = content.Properties().First(p => string.Equals(p.Name, "Timezone", StringComparison.OrdinalIgnoreCase)).Value.Value<int>();

        var timezoneName = _umsAuditInfo?.ControllerId is int controllerId && controllerId > 0
            ? await GetTimezoneName(controllerId, timezone)
            : null;

        list.Add(new Tuple<string, string>(parentFieldName,
            $"{_localizationSource.GetString(_isDoor ? "Door" : "Floor")} {itemNo}, {_localizationSource.GetString("Timezone")} {timezoneName ?? timezone.ToString()}"));
    }
}
