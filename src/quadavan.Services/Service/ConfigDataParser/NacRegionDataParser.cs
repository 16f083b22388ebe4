/*
 * Registers two parsers for DeviceType.NacRegion: subtype 0 uses NacRegionData as is, and subtype
 * 1 uses NacRegionDataCTPlus and records the caller's param as NacId.
 */
using System;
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
    [ConfigData(DeviceType.NacRegion)]
    class NacRegionDataParser : ConfigDataParserBase<NacRegionData>, Services.ConfigDataParser.IConfigDataParser
    {
    }

    [ConfigData(DeviceType.NacRegion, 1)]
    class NacRegionDataCTPlusParser : ConfigDataParserBase<NacRegionDataCTPlus>, Services.ConfigDataParser.IConfigDataParser
    {
        /// <summary>
        /// Deserialises first and then overwrites NacId, so param 7 produces NacId 7 regardless of
        /// the JSON. Calls without param go to the base Parse.
        /// </summary>
        public override Object Parse(string configData, int param)
        {
            var v = JsonSerializer.Deserialize<NacRegionDataCTPlus>(configData);
            v.NacId = param;
            return v;
        }
    }
}
