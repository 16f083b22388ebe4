/*
 * Extends DgpData with a device's address, its DeviceType and a flag for a detected type mismatch.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    class DgpConfig : DgpData
    {
        public int Address { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool MismatchTypeDetected { get; set; }
    }
}
