/*
 * Handles DeviceType.AllNacConfigFlag by parsing combined NAC configuration into
 * NacConfigCombinedDto from quadavan.Entities.Dtos. It relies entirely on the base round trip:
 * null input gives null, and Serialise rewrites the JSON through the DTO.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Abp.Web.Models;
using Newtonsoft.Json.Linq;
using ScpEngine;
using ScpEngine.Utility;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigDataAttribute;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.AllNacConfigFlag)]
    class AllNacConfigDataParser : ConfigDataParserBase<NacConfigCombinedDto>, Services.ConfigDataParser.IConfigDataParser
    {
    }
}
