/*
 * Marks a parser of AreaLinkData for Virtual_AreaLink devices; ConfigDataParserBase supplies all
 * behaviour.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.Virtual_AreaLink)]
    class AreaLinkDataParser : ConfigDataParserBase<AreaLinkData>, IConfigDataParser
    {
    }
}
