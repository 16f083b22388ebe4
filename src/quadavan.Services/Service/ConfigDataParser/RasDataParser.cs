/*
 * Handles DeviceType.Ras config with the base round trip over RasData. Null maps to null, and
 * Serialise keeps only properties RasData defines.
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
    [ConfigData(DeviceType.Ras)]
    class RasDataParser : ConfigDataParserBase<RasData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
