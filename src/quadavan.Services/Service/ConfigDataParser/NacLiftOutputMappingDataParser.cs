/*
 * Handles DeviceType.NacLiftOutputMapping with NacMappingData, shared with the lift input mapping
 * parser, using the base round trip with no overrides.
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
    [ConfigData(DeviceType.NacLiftOutputMapping)]
    class NacLiftOutputMappingDataParser : ConfigDataParserBase<NacMappingData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
