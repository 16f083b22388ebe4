/*
 * Handles DeviceType.AutoReset config with the inherited JSON round trip over AutoResetData. Null
 * gives null, Parse reads case-sensitively, and Serialise rewrites the JSON through AutoResetData.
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
    [ConfigData(DeviceType.AutoReset)]
    class AutoResetDataParser : ConfigDataParserBase<AutoResetData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
