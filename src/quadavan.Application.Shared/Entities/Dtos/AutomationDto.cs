using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AutomationDto : DeviceDto
    {
        /// <summary>
        /// Type is set here so every instance, including CreateOrEditAutomationDto, starts as an
        /// automation.
        /// </summary>
        public AutomationDto()
        {
            //In constructor we can make properties have default values
            Type = DeviceType.Automation;
        }

        public string Note { get; set; }
        /// <summary>
        /// JsonIgnore on this new member keeps HasSubDevice out of JSON while the value stays in
        /// the base property.
        /// </summary>
        [JsonIgnore]
        public new bool HasSubDevice
        {
            get { return base.HasSubDevice; }
            set { base.HasSubDevice = value; }
        }

        /// <summary>
        /// As this is a parent deviceType do not need to know and recive this value of readonly
        /// deviceUid == PK
        /// </summary>
        public new bool ReadOnly
        {
            get { return base.ReadOnly; }
            set { base.ReadOnly = value; }
        }
    }
}
