/*
 * Handles DeviceType.V8Lift config with the base round trip over V8LiftData. Null maps to null,
 * and Serialise keeps only properties V8LiftData defines.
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
    [ConfigData(DeviceType.V8Lift)]
    class V8LiftDataParser : ConfigDataParserBase<V8LiftData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
