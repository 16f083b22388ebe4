/*
 * Handles DeviceType.Controller config as EnrollmentConfig through the base parser, so JSON is
 * read and rewritten in that type's shape.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigDataAttribute;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.Controller)]
    class ControllerDataParser : ConfigDataParserBase<EnrollmentConfig>, Services.ConfigDataParser.IConfigDataParser
    {
        
    }
}
