/*
 * Plain data shapes for a custom bit format: the total bit length, the start and length of the
 * site code and card fields, and any parity bits together with the bit ranges they cover.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

public class ParityDto
{
    public ParityType ParityType { get; set; }
    public int BitPosition { get; set; }
    public int StartBit { get; set; }
    public int Length { get; set; }
}

public class CustomFormatDto
{
    public int BitLength { get; set; }
    public int SiteCodeStartBit { get; set; }
    public int SiteCodeLength { get; set; }
    public int CardStartBit { get; set; }
    public int CardLength { get; set; }
    public IList<ParityDto>? Parities { get; set; }
}
