/*
 * Common Dgp settings: a short flag word, an integer model, a NacMode value and an optional
 * license status.
 */
using System;

namespace quadavan.ServiceCore.Shared
{
    public class DgpData
    {
        public short Flags { get; set; }

        public int Model { get; set; }

        public NacMode Mode { get; set; }

        public int? LicenseStatus { get; set; }

    
    }
}
