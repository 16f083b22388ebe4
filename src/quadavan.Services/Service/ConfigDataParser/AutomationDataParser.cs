/*
 * Handles DeviceType.Automation config with the inherited round trip over AutomationData. Null
 * maps to null, and Serialise rewrites the input through AutomationData's shape.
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
    [ConfigData(DeviceType.Automation)]
    class AutomationDataParser : ConfigDataParserBase<AutomationData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
