/*
 * Encodes a JSON clock-correction record as one panel config packet. The payload is the start and
 * end day/month bytes followed by a signed correction packed into two bytes, framed by the
 * device-type header and a payload length.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.ClockCorrection)]
    class SendClockCorrectionConfig : SendPanelCommonConfig
    {
        public SendClockCorrectionConfig(ICommsConnection commsConnection) : base(commsConnection)
        {

        }
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> data = new List<byte>();

            ClockCorrectionData clockData = JsonSerializer.Deserialize<ClockCorrectionData>(configData);
            data.Add(clockData.StartDay);
            data.Add(clockData.StartMonth);
            data.Add(clockData.EndDay);
            data.Add(clockData.EndMonth);
            
            int correction = clockData.Correction;
            // Negatives use sign-magnitude, not two's complement: the magnitude goes in the low 15
            // bits and bit 15 flags the sign, so -5 becomes 0x8005. Magnitudes must stay below
            // 0x8000 to keep the sign bit clear.
            if(correction < 0)
            {
                correction = 0 - correction | 0x8000;
            }

            // Written low byte first, so 0x8005 goes out as 0x05, 0x80, making the payload six
            // bytes.
            data.Add((byte)correction);
            data.Add((byte)(correction >> 0x08));

            List<byte> config = new List<byte>();
            GalbevexProtocol.Header packetHeader = GalbevexProtocol.GetConfigHeader(_deviceType);
            config.Add((byte)packetHeader);
            config.Add((byte)data.Count);
            config.AddRange(data);

            return Task.FromResult<IList<byte[]>>(
                new List<byte[]>() { config.ToArray() });
        }
    }
}
