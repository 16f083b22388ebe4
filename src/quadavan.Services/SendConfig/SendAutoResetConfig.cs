/*
 * Encodes auto-reset config as a two-byte payload of reset time and alarm group, with no device
 * number, framed by a header looked up from the device type and a length byte.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan;
using quadavan.ServiceCore;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.AutoReset)]
    class SendAutoResetConfig : SendPanelCommonConfig
    {
        public SendAutoResetConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var payload = new List<byte>();
            var data = JsonSerializer.Deserialize<AutoResetData>(configData);

            payload.Add(data.AutoResetTime);
            // Alarm group 0 becomes 0xFF; any other group is sent one lower, so group 1 goes out
            // as 0.
            payload.Add(data.AlarmGroup == 0 ? (byte)0xFF : (byte)(data.AlarmGroup - 1));


            var response = new List<byte>();
            // The header is cast to a byte, so only its low eight bits are sent.
            var header = TecomProtocol.GetConfigHeader(_deviceType);
            response.Add((byte)header);
            response.Add((byte)payload.Count);
            response.AddRange(payload);

            return Task.FromResult<IList<byte[]>>(new List<byte[]> { response.ToArray() });
        }
    }
}
