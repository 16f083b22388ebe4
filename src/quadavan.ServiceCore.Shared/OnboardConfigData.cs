using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Configuration of the controller's onboard I/O module (device type Network): the reader bus
    /// options and, for OSDP buses, the reader LED features. RetrieveOnboardConfig fills it and
    /// SendOnboardConfig sends it back; WmsDevicesAppService encrypts the reader keys in it.
    /// </summary>
    public class PanelOnboardData
    {
        public IList<BusConfigData> ReaderOptions { get; set; }
        public IList<OsdpLedOptionsData> OsdpLedFeatures { get; set; }
    }

    /// <summary>The LED features of the readers on one OSDP bus.</summary>
    public class OsdpLedOptionsData
    {
        public byte BusId { get; set; }
        public List<OsdpLedFeatureData> LedFeatureList { get; set; }
    }

    /// <summary>
    /// One reader LED: number (bits 0-2), colour (bits 3-5) and model (bits 6-7) of the LED byte,
    /// and the function byte that follows it.
    /// </summary>
    public class OsdpLedFeatureData
    {
        public byte LedNumber { get; set; }
        public byte LedColour { get; set; }
        public byte LedModel { get; set; }
        public byte LedFeatureFunction { get; set; }
    }
}
