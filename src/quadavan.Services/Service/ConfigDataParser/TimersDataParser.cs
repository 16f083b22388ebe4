/*
 * Handles DeviceType.Timers config with the base round trip over TimersData. Null maps to null,
 * and Serialise rewrites the input through TimersData.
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
    [ConfigData(DeviceType.Timers)]
    class TimersDataParser : ConfigDataParserBase<TimersData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
