/*
 * Converts holiday config between short stored years and full years. Parse adds 2000 to a
 * StartYear or EndYear from 1 to 1999, and Serialise subtracts 2000 from one above 2000, so a
 * stored 24 reads as 2024 and is written back as 24. Both methods return null for null input.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Abp.Web.Models;
using Newtonsoft.Json.Linq;
using ScpEngine.Utility;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigDataAttribute;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.Holiday)]
    class HolidayDataParser : ConfigDataParserBase<HolidayData>, Services.ConfigDataParser.IConfigDataParser
    {
        /// <summary>
        /// Reads case-sensitively, as the base does, before adjusting the years.
        /// </summary>
        public override object Parse(string configData)
        {
            if (configData != null)
            {
                var v = JsonSerializer.Deserialize<HolidayData>(configData);
                // The lower bound keeps a year of 0 at 0 instead of turning it into 2000; EndYear
                // below follows the same rule.
                if (v.StartYear > 0 && v.StartYear < 2000)
                {
                    v.StartYear += 2000;
                }

                if (v.EndYear > 0 && v.EndYear < 2000)
                {
                    v.EndYear += 2000;
                }

                return v;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads data's text case-insensitively, then shortens the years before writing.
        /// </summary>
        public override string Serialise(object data)
        {
            if (data != null)
            {
                JsonSerializerOptions op = new JsonSerializerOptions();
                op.PropertyNameCaseInsensitive = true;
                var v = JsonSerializer.Deserialize<HolidayData>(data.ToString(), op);
                // The test is strictly above 2000, so a year of exactly 2000 is written as 2000
                // rather than 0, and any year of 2000 or below passes through unchanged.
                if (v.StartYear > 2000)
                {
                    v.StartYear -= 2000;
                }

                if (v.EndYear > 2000)
                {
                    v.EndYear -= 2000;
                }
                return JsonSerializer.Serialize(v);
            }
            else
            {
                return null;
            }
        }
    }
}
