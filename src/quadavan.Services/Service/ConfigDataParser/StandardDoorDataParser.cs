/*
 * Handles DeviceType.StandardDoor config with the inherited round trip over StandardDoorData. Null
 * maps to null, and Serialise keeps only properties that type defines.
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
    [ConfigData(DeviceType.StandardDoor)]
    class StandardDoorDataParser : ConfigDataParserBase<StandardDoorData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
