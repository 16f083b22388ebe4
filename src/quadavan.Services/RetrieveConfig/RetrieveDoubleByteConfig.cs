/*
 * Record numbers use two bytes: the current record is the 16-bit value at packet offset 2, and
 * request numbers are written as two bytes.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveDoubleByteConfig : RetrieveCommonConfig
    {
        public RetrieveDoubleByteConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override int GetCurrentRecord(byte[] packet) =>
            TcUtility.GetUInt16(packet, 2);

        protected override void AddRecordNumber(List<byte> payload, int number)
        {
            // The low byte goes first, then the next byte, so 300 is added as 0x2C, 0x01; any bits
            // above 16 are dropped.
            payload.Add((byte)number);
            payload.Add((byte)(number >> 8));
        }        
    }
}
