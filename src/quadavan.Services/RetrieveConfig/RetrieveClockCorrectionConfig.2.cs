/*
 * Reads the clock-correction window as start and end day and month plus a signed correction. It
 * returns them as JSON through the single-record base class.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.ClockCorrection)]
    class RetrieveClockCorrectionConfig : RetrieveCommonSingleConfig
    {
        public RetrieveClockCorrectionConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.GetClockCorrectionData;
        }

        protected override string DecodePacket(byte[] packet)
        {
            int offset = 2;
            ClockCorrectionData cc = new ClockCorrectionData
            {
                StartDay = TcUtility.GetByte(packet, ref offset),
                StartMonth = TcUtility.GetByte(packet, ref offset),
                EndDay = TcUtility.GetByte(packet, ref offset),
                EndMonth = TcUtility.GetByte(packet, ref offset)
            };
            int correction = TcUtility.GetInt16(packet, ref offset);
            // The 16-bit value is sign and magnitude, not two's complement. Bit 15 marks a
            // negative value and the low 15 bits give its size, so 0x8005 becomes -5, 0x0005 stays
            // 5, and 0x8000 becomes 0.
            if ((correction & 0x8000) > 0)
            {
                correction = 0 - (correction & 0x7FFF);
            }
            cc.Correction = correction;

            return JsonSerializer.Serialize<ClockCorrectionData>(cc);
        }
    }
}
