/*
 * Encodes the next-service reminder as one record: a three-byte date followed by text written
 * through AddString with a length of 32. The record is prefixed by the config header for this
 * device type and the payload's byte count.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;

/// <summary>
/// eACS(129) TEC_CFG_SERVICE_NEXT_SERVICE_ID(187)
/// </summary>
[Config(DeviceType.NextService)]
class SendNextServiceConfig : SendPanelCommonConfig
{
    public SendNextServiceConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var payload = new List<byte>();
        var data = JsonSerializer.Deserialize<NextServiceData>(configData);

        var date = data.Date ?? new DateTime(1900, 1, 1);
        // A missing date falls back to 1 January 1900, which is treated as unset and sent as three
        // zero bytes.
        if (date == new DateTime(1900, 1, 1))
        {
            payload.Add(0x00);
            payload.Add(0x00);
            payload.Add(0x00);
        }
        else
        {
            payload.Add((byte)date.Day);
            payload.Add((byte)date.Month);
            // Only the last two digits of the year are kept, so 2047 is sent as 47.
            payload.Add((byte)(date.Year % 100));
        }

        TcUtility.AddString(payload, data.Text, 32);

        var info = new List<byte>();
        var type = GalbevexProtocol.GetConfigHeader(_deviceType);
        info.Add((byte)type);
        info.Add((byte)payload.Count);
        info.AddRange(payload);

        return Task.FromResult<IList<byte[]>>(new List<byte[]> { info.ToArray() });
    }
}
