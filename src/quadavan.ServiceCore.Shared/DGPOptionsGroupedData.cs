/*
 * Builds Dgp settings by inheritance: the grouped subclass adds Dgp options, a list of
 * BusConfigData reader settings and OsdpLedOptionsData entries to the common DgpData.
 */
namespace quadavan.ServiceCore.Shared
{
    public class DgpCommonData
    { 

        public DgpData? CommonDgpOptions { get; set; }


    }

    public class DgpOptionsGroupedData: DgpCommonData
    {
        public DgpOptionsData? DgpOptions { get; set; }
        public IList<BusConfigData> ReaderOptions { get; set; }
        public IList<OsdpLedOptionsData> OsdpLedFeatures { get; set; }

    }
}
