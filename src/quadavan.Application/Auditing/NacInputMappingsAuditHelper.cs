/*
 * Describes one input mapping entry of an audited JSON group as a single line and adds it to the
 * parent field's tuple list. The line holds the address, a localized input type name, the door
 * number and the mapped input text built by the base class's HandleNacOutput. The table of
 * localized type names is rebuilt on every call.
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
    public class NacInputMappingsAuditHelper : GroupAuditHelper
    {
        public NacInputMappingsAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            StringBuilder keySB = new StringBuilder();
            // Null or empty content still adds one tuple, with an empty description.
            if (content != null && content.HasValues)
            {
                if (content["Address"] != null)
                {
                    keySB.Append($"Address:{content["Address"]}");
                }
                if (content["InputType"] != null)
                {
                    keySB.Append($", InputType:{HandleInputTypeEnum(content["InputType"].Value<byte>())}");
                }
                if (content["DoorNumber"] != null)
                {
                    keySB.Append($", Door:{content["DoorNumber"]}");
                }

                // This is appended whether or not the earlier fields were present. Whatever
                // HandleNacOutput returns for the MappedInput field follows the door number.
                keySB.Append(HandleNacOutput(content, "MappedInput"));
            }
            list.Add(new Tuple<string, string>(parentFieldName, keySB.ToString()));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Maps the stored type byte to its localized label. For example, 4 gives the
        /// ShuntedPassThrough string and 0 gives NotUsed_ReportsSealed.
        /// </summary>
        private string HandleInputTypeEnum(byte inputType)
        {
            Dictionary<byte, string> inputTypes = new Dictionary<byte, string>() {
                {0, _localizationSource.GetString("NotUsed_ReportsSealed") },
                {1, _localizationSource.GetString("Forced") },
                {2, _localizationSource.GetString("Egress") },
                {3, _localizationSource.GetString("DOTL") },
                {4, _localizationSource.GetString("ShuntedPassThrough") },
                {5, _localizationSource.GetString("DirectPassThrough") },
            };

            return inputTypes[inputType] ?? "";
        }
    }
}
