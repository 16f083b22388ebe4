/*
 * Turns one JSON object that describes an assigned RAS device into a single "Key:Value, Key:Value"
 * summary string and adds it to the caller's tuple list under the parent field name. Only keys
 * present in the object are written. BusFormat and DeviceModel are turned into text by helpers on
 * the base class, and Options is printed under the label Polled.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Auditing
{
    public class NacAssignedRasAuditHelper : GroupAuditHelper
    {
        public NacAssignedRasAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {

        }

        /// <summary>
        /// A tuple is added even when content is null or has no values; in that case its text is an
        /// empty string.
        /// </summary>
        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            var ContentAstring = new System.Text.StringBuilder();
            if (content is not null && content.HasValues)
            {
                // Address is the only key written without a leading ", ". When Address is absent,
                // the summary therefore starts with ", ".
                if (JToken.ReferenceEquals(content["Address"], null)) { } else { ContentAstring.Append($"Address:{content["Address"]}"); }
                if (JToken.ReferenceEquals(content["Name"], null)) { } else { ContentAstring.Append($", Name:{content["Name"]}"); }
                if (content["BusFormat"] != null) { ContentAstring.Append($", BusFormat:{HandleNacBusFormatEnum(content["BusFormat"].Value<byte>())}"); }
                if (content["DeviceModel"] != null) { ContentAstring.Append($", DeviceModel:{HandleRasModelEnum(content["DeviceModel"].Value<int>())}"); }

                if (JToken.ReferenceEquals(content["Options"], null)) { } else
                {
                    // Options is read as a boolean and shown as "Polled:true" or "Polled:false",
                    // not under its own key name.
                    var polledString = content["Options"].Value<bool>() ? "true" : "false";
                    ContentAstring.Append($", Polled:{polledString}");
                }
                if (content["AperioEAC"] != null) { ContentAstring.Append($", AperioEAC:{content["AperioEAC"]}"); }
            }
            list.Add(new Tuple<string, string>(parentFieldName, ContentAstring.ToString()));
            return Task.CompletedTask;
        }
    }
}
