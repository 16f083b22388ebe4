/*
 * Turns a JSON clock-correction setting into one config frame: start and end day and month bytes,
 * then the signed correction as two bytes, behind header and length bytes.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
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
            List<byte> configDataPacket = new List<byte>();

            ClockCorrectionData clockCorrectionPacket = JsonSerializer.Deserialize<ClockCorrectionData>(configData);

            configDataPacket.Add(clockCorrectionPacket.StartDay);
            configDataPacket.Add(clockCorrectionPacket.StartMonth);
            configDataPacket.Add(clockCorrectionPacket.EndDay);
            configDataPacket.Add(clockCorrectionPacket.EndMonth);

            int correction = clockCorrectionPacket.Correction;

            // Negative corrections are sent as sign and magnitude, with the magnitude in the low
            // 15 bits and bit 15 marking the sign, so -5 becomes 0x8005.
            if (correction < 0)
                correction = -correction | 0x8000;

            // The low byte goes first: 0x8005 writes 0x05 then 0x80, and +300 (0x012C) writes 0x2C
            // then 0x01. The payload is six bytes, so the length byte is 6.
            configDataPacket.Add((byte)(correction));
            configDataPacket.Add((byte)(correction >> 8));

            List<byte> packet = new List<byte>();
            GalbevexProtocol.Header configHeader = GalbevexProtocol.GetConfigHeader(_deviceType);
            packet.Add((byte)configHeader);
            packet.Add((byte)(configDataPacket.Count));
            packet.AddRange(configDataPacket);
            return Task.FromResult<IList<byte[]>>(new List<byte[]> { packet.ToArray() });
        }
    }
}
