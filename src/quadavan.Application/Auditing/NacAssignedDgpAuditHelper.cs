/*
 * Renders each NAC-assigned DGP element as one line for GroupAuditHelper to diff, for example
 * "Address:…, Name:…, BusFormat:…, DeviceModel:…, Polled:…, DgpOptions:[…]". Enum-like values are
 * converted to text by the base class helpers. Because the key is the text before the first comma,
 * elements are matched by their "Address:" part.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Service;

namespace quadavan.Auditing
{
    public class NacAssignedDgpAuditHelper : GroupAuditHelper
    {
        public NacAssignedDgpAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        /// <summary>
        /// Null or empty content adds a tuple with empty text, which CompareArrays does not log as
        /// an addition. Properties that are missing are simply left out of the text.
        /// </summary>
        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            StringBuilder record = new();
            if (content != null  && content.HasValues)
            {
                if (content["Address"] != null)
                {
                    record.Append($"Address:{content["Address"]}");
                }
                if (content["Name"] != null)
                {
                    record.Append($", Name:{content["Name"]}");
                }
                if (content["BusFormat"] != null)
                {
                    string busFormat = HandleNacBusFormatEnum(content["BusFormat"].Value<byte>());
                    record.Append($", BusFormat:{busFormat}");
                }
                if (content["DeviceModel"] != null)
                {
                    // DeviceModel is read as an int, while BusFormat and the DgpOptions enums are
                    // read as bytes.
                    string deviceModel = HandleDgpModelEnum(content["DeviceModel"].Value<int>());
                    record.Append($", DeviceModel:{deviceModel}");
                }
                if (content["Options"] != null)
                {
                    // Options is read as a boolean and shown under the label Polled.
                    string polled = content["Options"].Value<bool>() ? "true" : "false";
                    record.Append($", Polled:{polled}");
                }
                if (content["DgpOptions"] != null)
                {
                    // The brackets are written whenever DgpOptions is present, so an empty options
                    // object shows as "DgpOptions:[]".
                    record.Append($", DgpOptions:[");
                    JToken dgpOptions = content["DgpOptions"];
                    if(dgpOptions != null && dgpOptions.HasValues)
                    {
                        if(dgpOptions["EolResistor"] != null)
                        {
                            record.Append($"EolResistor {HandleEolResistorEnum(dgpOptions["EolResistor"].Value<byte>())}, ");
                        }
                        if(dgpOptions["InputResetTimer"] != null)
                        {
                            record.Append($"InputResetTimer {dgpOptions["InputResetTimer"]}, ");
                        }
                        if(dgpOptions["SirenMode"] != null)
                        {
                            record.Append($"SirenMode {HandleSirenModeEnum(dgpOptions["SirenMode"].Value<byte>())}, ");
                        }
                        if(dgpOptions["InputExpTypes"] != null)
                        {
                            // InputExpTypes is a byte passed to the flags formatter. It is the
                            // only option written without a trailing ", ".
                            record.Append($"InputExpTypes {HandleInputExpanderTypeFlags(dgpOptions["InputExpTypes"].Value<byte>())}");
                        }
                    }
                    record.Append($"]");
                }
            }
            list.Add(new Tuple<string, string>(parentFieldName, record.ToString()));
            return Task.CompletedTask;
        }
    }
}
