/*
 * Decodes a single clock-correction reply into JSON. Four bytes starting at offset 2 give the
 * start day, start month, end day and end month, and a 16-bit correction value follows them.
 */
using System;
using System.Net.Mail;
using System.Reflection.Metadata;
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.ClockCorrection)]
    class RetrieveClockCorrectionConfig : RetrieveCommonSingleConfig
    {
        public RetrieveClockCorrectionConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RetrieveClockCorrection;
        }
        protected override string DecodePacket(byte[] packet)
        {
            var iValue = 2;
            var clockCorrectionData = new ClockCorrectionData();
#pragma warning disable CS0618 // Type or member is obsolete
            clockCorrectionData.StartDay = packet.GetByte(ref iValue);
            clockCorrectionData.StartMonth = packet.GetByte(ref iValue);
            clockCorrectionData.EndDay = packet.GetByte(ref iValue);
            clockCorrectionData.EndMonth = packet.GetByte(ref iValue);
            int correction= packet.GetInt16(ref iValue);
            // The correction uses sign-magnitude, not two's complement: the top bit marks a
            // negative value and the low 15 bits hold its size, so 0x8005 becomes -5 and 0x0005
            // stays 5.
            if ((correction & 0x8000) > 0)
            {
                correction = 0 - (correction & 0x7FFF);
            }
            clockCorrectionData.Correction = correction;
            return JsonSerializer.Serialize(clockCorrectionData);
#pragma warning restore CS0618
        }
    }
}
