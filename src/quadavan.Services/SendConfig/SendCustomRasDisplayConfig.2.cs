/*
 * Sends a custom display text to a panel as a single packet. The JSON config is deserialized, its
 * text is encoded with a field size of 32, and the result is framed as a header byte, a length
 * byte and the payload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.CustomRasDisplay)]
    class SendCustomRasDisplayConfig : SendPanelCommonConfig
    {
        public SendCustomRasDisplayConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var data = new List<byte>();
            var addDisplayData = JsonSerializer.Deserialize<CustomRasDisplayData>(configData);

            TcUtility.AddString(data, addDisplayData.Text, 32);

            // Create packet
            var packet = new List<byte>();
            // The header byte is chosen from the device type that the base class holds.
            var header = GalbevexProtocol.GetConfigHeader(_deviceType);
            packet.Add((byte)header);
            // The length byte counts only the payload, not the header or this byte. For example, a
            // 32-byte payload makes a 34-byte packet whose second byte is 32.
            packet.Add((byte)data.Count);
            packet.AddRange(data);

            return Task.FromResult<IList<byte[]>>(new List<byte[]>() { packet.ToArray() });
        }
    }
}
