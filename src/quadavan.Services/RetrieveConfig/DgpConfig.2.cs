/*
 * Extends DgpData with a device address, a device type and a flag set when a type mismatch is
 * detected.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class DgpConfig : DgpData
    {
        public int Address { get; set; }

        public DeviceType DeviceType { get; set; }

        public bool MismatchTypeDetected { get; set; }
    }
}
