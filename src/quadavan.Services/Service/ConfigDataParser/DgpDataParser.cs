/*
 * Maps JSON to DgpData through the base parser. It carries no ConfigData attribute; DeviceType.Dgp
 * is instead tagged on DgpOptionsDataParser.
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
    class DgpDataParser : ConfigDataParserBase<DgpData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
