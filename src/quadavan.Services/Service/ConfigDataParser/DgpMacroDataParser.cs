/*
 * Handles DeviceType.DgpMacro with PanelMacroData, the same type PanelMacroDataParser uses. Both
 * device types therefore share one JSON shape and the base round trip.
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
    [ConfigData(DeviceType.DgpMacro)]
    class DgpMacroDataParser : ConfigDataParserBase<PanelMacroData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
