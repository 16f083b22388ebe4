/*
 * Encodes auto-reset settings into a two-byte payload with no device number. The payload is framed
 * by the header that TecomProtocol.GetConfigHeader picks for the inherited _deviceType and
 * returned as a single packet in a completed task.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config((ServiceCommon.DeviceType)183)]
    internal class SendAutoResetConfig : SendPanelCommonConfig
    {
        public SendAutoResetConfig(ICommsConnection commsConnection) : base(commsConnection) { }


        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> cfgData = new List<byte>();

            AutoResetData autoReset = JsonSerializer.Deserialize<AutoResetData>(configData);

            cfgData.Add(autoReset.AutoResetTime);
            // Alarm group 0 is sent as 0xFF and any other group n as n-1, so group 1 becomes 0.
            cfgData.Add((byte)(autoReset.AlarmGroup == 0 ? 0xFF : autoReset.AlarmGroup - 1));

            List<byte> data = new List<byte>();

            //config header
            TecomProtocol.Header configHeader = TecomProtocol.GetConfigHeader(_deviceType);
            // The header enum is narrowed to a byte, and the length byte that follows is always 2.
            data.Add((byte)configHeader);
            data.Add((byte)cfgData.Count());
            data.AddRange(cfgData);

            return Task.FromResult((IList<byte[]>)new List<byte[]>() { data.ToArray() });
        }
    }
}
