/*
 * Property bags describing an assigned Dgp or Ras device, each with a model and an option byte.
 * The Dgp record also nests a DgpOptionsData, and the Ras record has a nullable AperioEAC that may
 * be left unset.
 */
namespace quadavan.ServiceCore.Shared
{
    public class NacAssignedDgpData
    {
        public byte Device { get; set; }

        public ushort DeviceModel { get; set; }

        public byte Options { get; set; }

        public DgpOptionsData DgpOptions { get; set; }
    }

    public class NacAssignedRasData
    {
        public byte BusFormat { get; set; }

        public ushort DeviceModel { get; set; }

        public byte Options { get; set; }

        public byte? AperioEAC { get; set; }


    }
}
