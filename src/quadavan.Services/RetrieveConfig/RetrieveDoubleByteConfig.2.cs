/*
 * Base for configs whose record numbers take two bytes. It reads the current record as a 16-bit
 * value at offset 2 and writes request numbers low byte first, so 260 is sent as 0x04, 0x01.
 */
namespace quadavan.Services.RetrieveConfig;

using System.Collections.Generic;

using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

class RetrieveDoubleByteConfig : RetrieveCommonConfig
{
    public RetrieveDoubleByteConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    { }

    protected override int GetCurrentRecord(byte[] packet)
    {
        return TcUtility.GetUInt16(packet, 2);
    }

    protected override void AddRecordNumber(List<byte> payload, int number)
    {
        payload.Add((byte)number);
        payload.Add((byte)(number >> 8));
    }
}
