/*
 * Handles DeviceType.InputShunt config with the base round trip over InputShuntData. Null maps to
 * null, and Serialise rewrites the input through InputShuntData.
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
    [ConfigData(DeviceType.InputShunt)]
    class InputShuntDataParser : ConfigDataParserBase<InputShuntData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
