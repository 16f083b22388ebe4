/*
 * Handles DeviceType.SoftTimezone config with the base round trip over SoftTimezoneData. Unlike
 * TimezoneDataParser, it does no segment filtering when serialising.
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
    [ConfigData(DeviceType.SoftTimezone)]
    class SoftTimezoneDataParser : ConfigDataParserBase<SoftTimezoneData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
