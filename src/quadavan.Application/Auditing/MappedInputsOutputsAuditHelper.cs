/*
 * Renders each mapped input or output element as text of the form "<localized Address> <value>,
 * BusAddress …, SubAddress …, DeviceNumber …, " for GroupAuditHelper to diff. The matching key is
 * the localized Address label followed by its value.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Threading.Tasks;
using quadavan.Service;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class MappedInputsOutputsAuditHelper : GroupAuditHelper
    {
        public MappedInputsOutputsAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            // First throws InvalidOperationException if there is no Address property. The same
            // happens below when neither MappedInput nor MappedOutput is present.
            JProperty firstProperty = content.Properties().First(p => p.Name == "Address");
            StringBuilder mappedRecord = new();
            mappedRecord.Append($"{_localizationSource.GetString("Address")} {firstProperty.Value}, ");

            // The children of a JProperty are its value, so the loop reads BusAddress, SubAddress
            // and DeviceNumber from that value. BusAddress is read as a byte.
            var mappedIOs = ((JToken)content.Properties().First(p => p.Name == "MappedInput" || p.Name == "MappedOutput")).Children().ToList();
            foreach(var nextProperty in mappedIOs)
            {
                if (nextProperty.HasValues)
                {
                    if(nextProperty["BusAddress"] != null)
                    {
                        mappedRecord.Append($"BusAddress {HandleBusAddressEnum(nextProperty["BusAddress"].Value<byte>())}, ");
                    }
                    if (nextProperty["SubAddress"] != null)
                    {
                        mappedRecord.Append($"SubAddress {nextProperty["SubAddress"]}, ");
                    }
                    if (nextProperty["DeviceNumber"] != null)
                    {
                        mappedRecord.Append($"DeviceNumber {nextProperty["DeviceNumber"]}, ");
                    }
                }
            }

            list.Add(new Tuple<string, string>(parentFieldName, mappedRecord.ToString()));
            return Task.CompletedTask;
        }
    }
}
