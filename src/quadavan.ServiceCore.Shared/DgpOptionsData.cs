/*
 * Holds DGP option values, each as a signed 16-bit number; DgpOptionsGroupedData reuses this same
 * type for its DgpOptions property.
 */
namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// DGP option values, also nested in NacAssignedDgpData.
    /// </summary>
    public class DgpOptionsData
    {
        /// <summary>
        /// Every option here is a short, so only values from -32768 to 32767 fit.
        /// </summary>
        public short EolResistor { get; set; }

        public short InputResetTimer { get; set; }
        public short SirenMode { get; set; }

        public short InputExpTypes { get; set; }
        public short RelayControllerCount { get; set; }
        public short InternalSirenMode { get; set; }
        public short StrobeMode { get; set; }
        public short BatteryChargeLimit { get; set; }


    }
}
