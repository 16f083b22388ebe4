/*
 * Handles DeviceType.BusConfig config with the base round trip over BusConfigData. Null maps to
 * null, and Serialise keeps only properties BusConfigData defines.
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
    [ConfigData(DeviceType.BusConfig)]
    class BusConfigDataParser : ConfigDataParserBase<BusConfigData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
