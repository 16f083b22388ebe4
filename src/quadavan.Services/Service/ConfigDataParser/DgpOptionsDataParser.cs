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
    /// <summary>
    /// One parser serves the DGP itself, DgpOptions and DgpOptions1PP, which share DgpOptionsGroupedData.
    /// </summary>
    [ConfigData(DeviceType.Dgp)]
    [ConfigData(DeviceType.DgpOptions)]
    [ConfigData(DeviceType.DgpOptions1PP)]
    class DgpOptionsDataParser : ConfigDataParserBase<DgpOptionsGroupedData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
