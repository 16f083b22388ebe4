using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.RetrieveConfig;
using RequestNetworkMessage;
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// Next Service data (device type 187 / 0xBB).
/// <para>
/// Payload layout:
///   Days (1), Month (1), Year two-digit (1), 32-char null-padded text (32)
///   = 35 bytes of payload body.
/// </para>
/// </summary>
[Config(DeviceType.NextService)]
internal class SendNextServiceConfig : SendPanelCommonConfig
{
    public SendNextServiceConfig(ICommsConnection commsConnection) : base(commsConnection) { }

    /// <summary>
    /// Body is 35 bytes: 3 date bytes followed by 32 text bytes. The length byte is therefore 35.
    /// </summary>
    protected override Task<IList<byte[]>?> EncodeConfigDataAsync(string configData)
    {
        List<byte> body = new List<byte>();
        NextServiceData data = JsonSerializer.Deserialize<NextServiceData>(configData)!;

        // Days, Month, Year%100 — no date encoded as 00/00/00
        DateTime d = data.Date ?? new DateTime(1900, 1, 1);
        // 1900-01-01 marks "no date". Both a null date and an explicit 1900-01-01 are sent as 0,
        // 0, 0.
        if (d == new DateTime(1900, 1, 1))
        {
            body.Add(0);
            body.Add(0);
            body.Add(0);
        }
        else
        {
            body.Add((byte)d.Day);
            body.Add((byte)d.Month);
            // Only the two-digit year is sent, so 2031 becomes 31.
            body.Add((byte)(d.Year % 100));
        }

        // 32-char null-padded text
        TcUtility.AddString(body, data.Text, 32);

        // Wrap with the config header for this device type
        var message = new List<byte>();
        // The header byte depends on the device type, and the length byte counts only the body.
        TecomProtocol.Header requestType = TecomProtocol.GetConfigHeader(_deviceType);
        message.Add((byte)requestType);
        message.Add((byte)body.Count);
        message.AddRange(body);

        return Task.FromResult((IList<byte[]>?)new List<byte[]> { message.ToArray() });
    }
}
