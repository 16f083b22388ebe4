using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public partial class CreateOrEditDeviceDtoOutput
    {
        /// <summary>
        /// The device's further config rows (beyond the one in Device.ConfigData), one tab each, by SubType.
        /// </summary>
        public IDictionary<int, object> General { get; set; }

        /// <summary>
        /// What the model of the device's controller supports (feature management); null when unknown.
        /// </summary>
        public ModelSupportLimitsDto SolutionConfig { get; set; }
    }
}
