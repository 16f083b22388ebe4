/*
 * Builds a one-line audit summary of an input-mapping JSON object and adds it under
 * parentFieldName to the caller's tuple list. Address, InputType and DoorNumber are appended when
 * present. InputType is translated through a local table of localized labels, and DoorNumber is
 * labelled "Door". Then the base helper's HandleNacOutput appends its text for the MappedInput
 * key.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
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
            var ContentAstring = new System.Text.StringBuilder();
            if (content is not null && content.HasValues)
            {
                if (content["Address"] is null) { } else { ContentAstring.Append($"Address:{content["Address"]}"); }
                // The token is converted to a byte before lookup, so the stored value must fit in
                // 0 to 255.
                if (content["InputType"] is null) { } else { ContentAstring.Append($", InputType:{HandleInputTypeEnum(content["InputType"].Value<byte>())}"); }
                if (content["DoorNumber"] is null) { } else { ContentAstring.Append($", Door:{content["DoorNumber"]}"); }
                // This is appended unconditionally, whatever HandleNacOutput returns for the
                // MappedInput key.
                ContentAstring.Append(HandleNacOutput(content, "MappedInput"));
            }
            list.Add(new Tuple<string, string>(parentFieldName, ContentAstring.ToString()));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The table is rebuilt on every call from _localizationSource, so labels follow the
        /// current localization source. Codes 0 to 5 are the only keys, and the Dictionary indexer
        /// throws KeyNotFoundException for any other byte.
        /// </summary>
        private string HandleInputTypeEnum(byte inputType)
        {
            var InputTypeEnum = new Dictionary<byte, string>()
            {
                { 0, _localizationSource.GetString("NotUsed_ReportsSealed")},
                { 1, _localizationSource.GetString("Forced")},
                { 2, _localizationSource.GetString("Egress")},
                { 3, _localizationSource.GetString("DOTL")},
                { 4, _localizationSource.GetString("ShuntedPassThrough")},
                { 5, _localizationSource.GetString("DirectPassThrough")}
            };
            return InputTypeEnum[inputType] ?? "";
        }
    }
}
