/*
 * Turns one assigned reader entry from an audited JSON group into a single readable line. It adds
 * that line to the tuple list under the parent field name. Enum-coded bus format and device model
 * values are turned into names by lookup helpers inherited from GroupAuditHelper.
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
    public class NacAssignedRasAuditHelper : GroupAuditHelper
    {
        public NacAssignedRasAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        { 
        }

        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            StringBuilder keySB = new StringBuilder();
            // A null or empty object still produces exactly one tuple, with an empty description.
            if (content != null && content.HasValues)
            {
                if (content["Address"] != null)
                {
                    // Each later field brings its own leading ", " separator. For example, Address
                    // 3, Name Door and Options true give "Address:3, Name:Door, Polled:true", and
                    // the absent BusFormat, DeviceModel and AperioEAC are skipped.
                    keySB.Append($"Address:{content["Address"]}");
                }
                if (content["Name"] != null)
                {
                    keySB.Append($", Name:{content["Name"]}");
                }
                if (content["BusFormat"] != null)
                {
                    keySB.Append($", BusFormat:{HandleNacBusFormatEnum(content["BusFormat"].Value<byte>())}");
                }
                if (content["DeviceModel"] != null)
                {
                    keySB.Append($", DeviceModel:{HandleRasModelEnum(content["DeviceModel"].Value<int>())}");
                }
                if (content["Options"] != null)
                {
                    // The Options value is read as a boolean and shown under the label Polled
                    // rather than Options.
                    string polledString = content["Options"].Value<bool>() ? "true" : "false";
                    keySB.Append($", Polled:{polledString}");
                }
                if (content["AperioEAC"] != null)
                {
                    keySB.Append($", AperioEAC:{content["AperioEAC"]}");
                }
            }
            list.Add(new Tuple<string, string>(parentFieldName, keySB.ToString()));

            return Task.CompletedTask;
        }
    }
}
