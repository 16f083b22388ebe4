/*
 * Renders each lift control level element as one line of the form "Address:…, Name:…,
 * AssignedFloors:…, TimezoneSegments:…" for GroupAuditHelper to diff. Because the key is the text
 * before the first comma, levels are matched by their "Address:" part.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Service;

namespace quadavan.Auditing
{
    public class LiftControlLevelAuditHelper : GroupAuditHelper
    {
        public LiftControlLevelAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        /// <summary>
        /// Properties that are missing are left out. Null or empty content still adds a tuple with
        /// empty text, and CompareArrays never logs such a tuple as an addition.
        /// </summary>
        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            StringBuilder liftInfoRecord = new();
            if (content != null && content.HasValues)
            {
                if (content["Address"] != null)
                {
                    liftInfoRecord.Append($"Address:{content["Address"]}");
                }
                if (content["Name"] != null)
                {
                    liftInfoRecord.Append($", Name:{content["Name"]}");
                }
                if(content["AssignedFloors"] != null)
                {
                    // The as cast yields null if AssignedFloors is not a JSON array.
                    JArray assignedFloors = content["AssignedFloors"] as JArray;
                    string assignedFloorsStr = ConvertEntityByteArrayToString(assignedFloors);
                    liftInfoRecord.Append($", AssignedFloors:{assignedFloorsStr}");
                }
                if (content["TimezoneSegments"] != null)
                {
                    List<string> timezoneSegments = new List<string>();
                    foreach(var item in content["TimezoneSegments"])
                    {
                        // Each segment is converted to JSON text and deserialized with
                        // System.Text.Json, then formatted. The formatted segments are joined with
                        // ", ".
                        var timezoneSegment = System.Text.Json.JsonSerializer.Deserialize<TimezoneSegment>(item.ToString());
                        string timezoneSegmentStr = ConvertSegmentToString(timezoneSegment);
                        timezoneSegments.Add(timezoneSegmentStr);
                    }
                    liftInfoRecord.Append($", TimezoneSegments:{string.Join(", ", timezoneSegments)}");
                }
            }
            list.Add(new Tuple<string, string>(parentFieldName, liftInfoRecord.ToString()));
            return Task.CompletedTask;
        }
    }
}
