/*
 * Handles DeviceType.NacLiftInputMapping with NacMappingData, the same type
 * NacLiftOutputMappingDataParser uses, so input and output lift mappings share one JSON shape.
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
    [ConfigData(DeviceType.NacLiftInputMapping)]
    class NacLiftInputMappingDataParser : ConfigDataParserBase<NacMappingData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
