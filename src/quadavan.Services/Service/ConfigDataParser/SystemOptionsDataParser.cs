/*
 * Handles DeviceType.SystemOptions config with the inherited round trip over SystemOptionsData.
 * Null maps to null, and Serialise keeps only properties that type defines.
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
    [ConfigData(DeviceType.SystemOptions)]
    class SystemOptionsDataParser : ConfigDataParserBase<SystemOptionsData>, Services.ConfigDataParser.IConfigDataParser
    {

    }
}
