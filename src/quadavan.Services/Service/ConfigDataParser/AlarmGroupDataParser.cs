/*
 * Marks a parser of AlarmGroupData for Virtual_AlarmGroup devices; ConfigDataParserBase supplies
 * all behaviour.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services.ConfigDataParser;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.Virtual_AlarmGroup)]
    class AlarmGroupDataParser : ConfigDataParserBase<AlarmGroupData>, IConfigDataParser
    {
    }
}
