/*
 * Handles DeviceType.NacLiftCombined with NacLiftCombinedDto from quadavan.Entities.Dtos through
 * the base round trip. Null maps to null, and Serialise rewrites the input through the DTO.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Abp.Web.Models;
using Newtonsoft.Json.Linq;
using ScpEngine.Utility;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using ConfigData = quadavan.Services.ConfigDataParser.ConfigDataAttribute;

namespace quadavan.Service.ConfigDataParser
{
    [ConfigData(DeviceType.NacLiftCombined)]
    class NacLiftCombinedDataParser : ConfigDataParserBase<NacLiftCombinedDto>,
        Services.ConfigDataParser.IConfigDataParser
    {
    }
}
