/*
 * Writes timezone config with empty segments removed. Serialise reads data's text
 * case-insensitively, copies each segment that TcUtility.IsTimezoneSegmentEmpty does not flag into
 * a new TimezoneData, and writes that. Parse comes unchanged from the base.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Abp.Json.SystemTextJson;
using Abp.Linq.Extensions;
using Abp.Web.Models;
using Newtonsoft.Json.Linq;
using ScpEngine.Utility;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigDataAttribute;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.Timezone)]
    class TimezoneDataParser : ConfigDataParserBase<TimezoneData>, Services.ConfigDataParser.IConfigDataParser
    {
        public override string Serialise(object data)
        {
            if (data != null)
            {
                JsonSerializerOptions op = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                TimezoneData tz = JsonSerializer.Deserialize<TimezoneData>(data.ToString(), op);
                // Only Segments is carried over; any other TimezoneData property keeps the value a
                // fresh instance has.
                TimezoneData outTz = new TimezoneData();
                // When Segments is null, outTz.Segments stays as the constructor left it; an empty
                // list yields an empty list.
                if (tz.Segments != null)
                {
                    outTz.Segments = new List<TimezoneSegment>();
                    foreach (var s in tz.Segments)
                    {
                        // Input order is kept; for example, segments A, empty, B are written as A,
                        // B.
                        if (!TcUtility.IsTimezoneSegmentEmpty(s))
                        {
                            outTz.Segments.Add(s);
                        }
                    }
                }
                return JsonSerializer.Serialize(outTz);
            }
            else
            {
                return null;
            }
        }
    }
}
