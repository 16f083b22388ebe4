/*
 * Pairs a FlagsEnumsDto with a byte index and the start and end bit positions it spans.
 */
using System.Numerics;
using AutoMapper;

namespace quadavan.Auditing;

public class EnumsInByteBitsDto
{
    public FlagsEnumsDto FlagsOrEnumsDto { get; set; }
    public byte ByteIndex { get; set; }
    public byte StartBit { get; set; }
    public byte EndBit { get; set; }
}
