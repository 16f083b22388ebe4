/*
 * Custom card bit layout: total bit length, site code and card number fields each given as start
 * bit plus length, and parity entries with a type, bit position, start bit and length.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ParityDto {
        public ParityType ParityType { get; set; }
        public int BitPosition { get; set; }
        public int StartBit { get; set; }
        public int Length { get; set; }
    }

    public class CustomFormatDto {
        public int BitLength { get; set; }
        public int SiteCodeStartBit { get; set; }
        public int SiteCodeLength { get; set; }
        public int CardStartBit { get; set; }
        public int CardLength { get; set; }
        public IList<ParityDto> Parities { get; set; }
    }
}
