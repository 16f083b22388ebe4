/*
 * Handles DeviceType.NacLift config as NacLiftGroupedData through the base parser. Null maps to
 * null, and Serialise keeps only what the grouped type holds.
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
    [ConfigData(DeviceType.NacLift)]
    class NacLiftDataParser : ConfigDataParserBase<NacLiftGroupedData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
