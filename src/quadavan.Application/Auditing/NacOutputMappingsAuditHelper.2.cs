/*
 * Summarizes an output-mapping JSON object as one line, made of Address, OutputType as a localized
 * label and the base helper's text for the MappedOutput key. The line is added to the caller's
 * tuple list under parentFieldName. An empty string is added when content is null or empty.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Auditing
{
    public class NacOutputMappingsAuditHelper : GroupAuditHelper
    {
        public NacOutputMappingsAuditHelper(ILocalizationManager localizationManager) : base(localizationManager) { }

        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            var ContentAstring = new System.Text.StringBuilder();
            if (content is not null && content.HasValues)
            {
                if (content["Address"] is null) { } else { ContentAstring.Append($"Address:{content["Address"]}"); }
                // OutputType is converted to a byte and mapped through HandleOutputTypeEnum below.
                if (content["OutputType"] is null) { } else { ContentAstring.Append($", OutputType:{HandleOutputTypeEnum(content["OutputType"].Value<byte>())}"); }
                ContentAstring.Append(HandleNacOutput(content, "MappedOutput"));
            }
            list.Add(new Tuple<string, string>(parentFieldName, ContentAstring.ToString()));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only codes 0 (Disabled) and 1 (DirectMap) are in the table. The Dictionary indexer
        /// throws KeyNotFoundException for any other value.
        /// </summary>
        private string HandleOutputTypeEnum(byte OutputType)
        {
            var OutputTypeEnum = new Dictionary<byte, string>();
            OutputTypeEnum.Add(0, _localizationSource.GetString("Disabled"));
            OutputTypeEnum.Add(1, _localizationSource.GetString("DirectMap"));
            return OutputTypeEnum[OutputType] ?? "";
        }

    }
}
