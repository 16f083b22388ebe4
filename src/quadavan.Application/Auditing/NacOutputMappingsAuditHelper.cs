/*
 * Describes one output mapping entry of an audited JSON group as a single line and adds it under
 * the parent field name to the tuple list. The line is made of the address, a localized output
 * type and the MappedOutput text from the base class's HandleNacOutput. Null or empty content
 * still adds one tuple with an empty description.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace quadavan.Auditing
{
    public class NacOutputMappingsAuditHelper : GroupAuditHelper
    {
        public NacOutputMappingsAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            StringBuilder keySB = new StringBuilder();
            if (content != null && content.HasValues)
            {
                if (content["Address"] != null)
                {
                    keySB.Append($"Address:{content["Address"]}");
                }
                if (content["OutputType"] != null)
                {
                    keySB.Append($", OutputType:{HandleOutputTypeEnum(content["OutputType"].Value<byte>())}");
                }
                keySB.Append(HandleNacOutput(content, "MappedOutput"));
            }
            list.Add(new Tuple<string, string>(parentFieldName, keySB.ToString()));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only two output types are listed: 0 maps to the localized Disabled string and 1 to
        /// DirectMap. The table is built anew on each call.
        /// </summary>
        private string HandleOutputTypeEnum(byte OutputType)
        {
            Dictionary<byte, string> nacRasOutputMappingOutputTypes = new Dictionary<byte, string>();
            nacRasOutputMappingOutputTypes.Add(0, _localizationSource.GetString("Disabled"));
            nacRasOutputMappingOutputTypes.Add(1, _localizationSource.GetString("DirectMap"));
            return nacRasOutputMappingOutputTypes[OutputType] ?? "";
        }
    }
}
