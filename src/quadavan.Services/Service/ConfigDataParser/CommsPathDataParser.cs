/*
 * Handles DeviceType.CommsPath config as CommsPathGroupData through the base parser. Null maps to
 * null, and Serialise rewrites the input through that grouped type.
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
    [ConfigData(DeviceType.CommsPath)]
    class CommsPathDataParser : ConfigDataParserBase<CommsPathGroupData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
