/*
 * One parser serves both DeviceType.V8ControllerOptions and V8ControllerOptions1PP. Both read and
 * write V8ControllerOptionsGroupedData through the base round trip, so the two device types share
 * one JSON shape.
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
    [ConfigData(DeviceType.V8ControllerOptions)]
    [ConfigData(DeviceType.V8ControllerOptions1PP)]
    class V8ControllerOptionsDataParser : ConfigDataParserBase<V8ControllerOptionsGroupedData>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
