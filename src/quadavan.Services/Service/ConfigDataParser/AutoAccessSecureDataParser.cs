/*
 * Marks a parser of AutoAccessSecureData for Virtual_AutoAccessSecure devices;
 * ConfigDataParserBase supplies all its behaviour.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.Virtual_AutoAccessSecure)]
    class AutoAccessSecureDataParser : ConfigDataParserBase<AutoAccessSecureData>, IConfigDataParser
    {
    }
}
