/*
 * Turns a custom RAS display's JSON configuration into one framed packet that holds its text. The
 * shared send steps come from SendPanelCommonConfig.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.CustomRasDisplay)]
    internal class SendCustomRasDisplayConfig : SendPanelCommonConfig
    {
        public SendCustomRasDisplayConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var packet = new List<byte>();
            CustomRasDisplayData displayData = JsonSerializer.Deserialize<CustomRasDisplayData>(configData);
            // The display text is packed with a field length of 32.
            packet.AddString(displayData.Text, 32);

            var returnPacket = new List<byte>();
            TecomProtocol.Header header = TecomProtocol.GetConfigHeader(_deviceType);
            returnPacket.Add((byte)header);
            // The length byte counts only the packed text bytes, not the header or the length byte
            // itself.
            returnPacket.Add((byte)packet.Count);
            returnPacket.AddRange(packet);

            // The frame is header, length, then payload, wrapped as the single packet in the
            // returned list.
            return Task.FromResult<IList<byte[]>>(new List<byte[]> { returnPacket.ToArray() });
        }
    }
}
