/*
 * Registers two parsers for DeviceType.NacAlarmControlLevel. The default subtype uses
 * NacAlarmControlLevelData with the base round trip. Subtype 1 uses NacAlarmControlLevelDataCTPlus
 * and fills NacId from the caller's param.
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
    [ConfigData(DeviceType.NacAlarmControlLevel)]
    class NacAlarmControlLevelDataParser : ConfigDataParserBase<NacAlarmControlLevelData>, Services.ConfigDataParser.IConfigDataParser
    {
    }

    [ConfigData(DeviceType.NacAlarmControlLevel, 1)]
    class NacAlarmControlLevelDataCTPlusParser : ConfigDataParserBase<NacAlarmControlLevelDataCTPlus>, Services.ConfigDataParser.IConfigDataParser
    {
        /// <summary>
        /// param replaces any NacId in the JSON, so param 4 gives NacId 4. The one-argument Parse
        /// is inherited and keeps the NacId as read from the JSON.
        /// </summary>
        public override Object Parse(string configData, int param)
        {
            var v = JsonSerializer.Deserialize<NacAlarmControlLevelDataCTPlus>(configData);
            v.NacId = param;
            return v;
        }
    }
}
