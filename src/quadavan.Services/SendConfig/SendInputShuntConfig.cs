/*
 * Encodes an input shunt configuration from JSON into a single NAC packet. The packet is a
 * device-number byte followed by the shunt fields, prefixed with a 0x3E tag and a length byte. No
 * I/O happens, so it returns an already completed task.
 */
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;
[Config(DeviceType.InputShuntNac)]
class SendInputShuntConfig : SendDiscoveryEntityName
{
    public SendInputShuntConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        List<byte> packet = new();
        var data = JsonSerializer.Deserialize<InputShuntData>(configData);

        int deviceNum = _msg.DeviceUid.GetDeviceNumber();
        packet.Add((byte)deviceNum);

        // InputNo and RelayNo are written low byte first, so InputNo 300 becomes 0x2C, 0x01.
        packet.Add((byte)data.InputNo);
        packet.Add((byte)(data.InputNo >> 8));
        packet.Add(data.ShuntTime);
        packet.Add(data.ShuntFlags);
        packet.Add((byte)(data.RelayNo));
        packet.Add((byte)(data.RelayNo >> 8));
        packet.Add(data.RasNo);
        packet.Add(data.WarningTime);
        packet.Add(data.ShuntEvent);
        packet.Add(data.WarningEvent);

        // The length byte counts only the payload, which is always 11 bytes: device number, two
        // 2-byte numbers and seven single bytes.
        List<byte> nacPacket = new() { 0x3E, (byte)packet.Count };
        nacPacket.AddRange(packet);

        return Task.FromResult<IList<byte[]>>( new List<byte[]>() { nacPacket.ToArray() });
    }
}
