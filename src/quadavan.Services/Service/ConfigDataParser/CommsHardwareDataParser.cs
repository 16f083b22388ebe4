/*
 * Handles DeviceType.CommsHardware config as CommsHardwareGroupData through the base parser. Null
 * maps to null, and Serialise rewrites the input through that grouped type.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Abp.Web.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScpEngine.Utility;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigDataAttribute;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.CommsHardware)]
    class CommsHardwareDataParser : ConfigDataParserBase<CommsHardwareGroupData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
