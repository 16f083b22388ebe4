/*
 * Handles DeviceType.NacOutputMapping config as NacOutputMappingData through the base parser's
 * JSON round trip.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigDataAttribute;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.NacOutputMapping)]
    class NacOutputMappingDataParser : ConfigDataParserBase<NacOutputMappingData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
