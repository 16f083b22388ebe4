/*
 * Registers two parsers for DeviceType.NacLiftControlLevel. The default subtype reads
 * NacLiftControlLevelData through the base parser. Subtype 1 reads NacLiftControlLevelDataCTPlus
 * and sets its NacId from the int the caller passes.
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
    [ConfigData(DeviceType.NacLiftControlLevel)]
    class NacLiftControlLevelDataParser : ConfigDataParserBase<NacLiftControlLevelData>, Services.ConfigDataParser.IConfigDataParser
    {
    }

    [ConfigData(DeviceType.NacLiftControlLevel, 1)]
    class NacLiftControlLevelDataCTPlusParser : ConfigDataParserBase<NacLiftControlLevelDataCTPlus>, Services.ConfigDataParser.IConfigDataParser
    {
        /// <summary>
        /// The NacId assignment comes after deserialising, so the caller's value wins over the
        /// JSON: param 2 yields NacId 2 whatever the text held. Serialise is inherited unchanged.
        /// </summary>
        public override Object Parse(string configData, int param)
        {
            var v = JsonSerializer.Deserialize<NacLiftControlLevelDataCTPlus>(configData);
            v.NacId = param;
            return v;
        }
    }
}
