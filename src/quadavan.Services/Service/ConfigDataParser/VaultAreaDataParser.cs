/*
 * Handles DeviceType.VaultArea config with the base round trip over VaultAreaData. Null maps to
 * null, and Serialise rewrites the input through VaultAreaData.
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
    [ConfigData(DeviceType.VaultArea)]
    class VaultAreaDataParser : ConfigDataParserBase<VaultAreaData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
