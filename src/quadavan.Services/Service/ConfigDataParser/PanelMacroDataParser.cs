/*
 * Handles DeviceType.PanelMacro with PanelMacroData, the same type DgpMacroDataParser uses, via
 * the base JSON round trip with no overrides.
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
    [ConfigData(DeviceType.PanelMacro)]
    class PanelMacroDataParser : ConfigDataParserBase<PanelMacroData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
