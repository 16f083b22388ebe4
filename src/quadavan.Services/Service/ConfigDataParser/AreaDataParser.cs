/*
 * Marks a parser of AreaData for Virtual_Area devices; ConfigDataParserBase supplies all
 * behaviour.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.Virtual_Area)]
    class AreaDataParser : ConfigDataParserBase<AreaData>, IConfigDataParser
    {
    }
}
