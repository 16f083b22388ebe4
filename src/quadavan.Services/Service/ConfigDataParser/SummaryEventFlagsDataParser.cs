/*
 * Handles DeviceType.SummaryEventFlags config with the inherited round trip over
 * SummaryEventFlagsData. Null maps to null, and Serialise rewrites the input through that type.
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
    [ConfigData(DeviceType.SummaryEventFlags)]
    class SummaryEventFlagsDataParser : ConfigDataParserBase<SummaryEventFlagsData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
