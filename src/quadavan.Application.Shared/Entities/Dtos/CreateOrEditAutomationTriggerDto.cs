/*
 * Hides the inherited DeviceName with a JSON-ignored one, so System.Text.Json skips it.
 */
using System.Text.Json.Serialization;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditAutomationTriggerDto : AutomationTriggerDto
    {
        [JsonIgnore]
        public string DeviceName { get; set; }
    }
}
