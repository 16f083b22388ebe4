/*
 * Handles DeviceType.V8Door config with the base round trip over V8DoorData. Null maps to null,
 * and Serialise keeps only properties V8DoorData defines.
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
    [ConfigData(DeviceType.V8Door)]
    class V8DoorDataParser : ConfigDataParserBase<V8DoorData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
