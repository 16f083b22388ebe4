using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.RetrieveConfig;
using RequestNetworkMessage;
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// NAC Region (device type 117 / 0x75).
/// Sub-header 14, wrapped by DoNacPacket.
/// Payload layout:
///   region no (1), region ID (1)
///   low limit (3) + below-low-limit output (4: bus + subaddr + 2-byte dev#)
///   high limit (3) + above-high-limit output (4)
///   region flags (1)
///   min HSU limit (3) + below-min-HSU output (4)
///   max HSU limit (3) + above-max-HSU output (4)
///   HSU warning time (2)
///   HSU warning output (4), HSU alarm output (4)
///   alarm level bytes (padded to 6)
///   timezone (2)
/// </summary>
[Config(DeviceType.NacRegion)]
internal class SendNacRegionConfig : SendNacSubHeaderConfig
{
    public SendNacRegionConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _subHeader = TecomProtocol.SubHeader.NacRegion; // 14
    }

    /// <summary>
    /// Expects the data, all six output mappings and AlarmLevels to be present. With 6 alarm levels
    /// the payload is 49 bytes, so DoNacPacket writes a length byte of 50.
    /// </summary>
    protected override Task<IList<byte[]>?> EncodeConfigDataAsync(string configData)
    {
        List<byte> msg = new List<byte>();
        NacRegionData? data = JsonSerializer.Deserialize<NacRegionData>(configData);

        // Region number — UID index
        int regionNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        // Region number comes from the UID and the region ID comes from the JSON. Both are sent,
        // in this order.
        msg.Add((byte)regionNo);

        // Low limit: 3-byte HSU count
        msg.Add(data!.RegionNumber ?? 0); // region ID
        // Limits are 3-byte protocol numbers. The field order below must match the panel layout.
        TcUtility.AddProtocolNum(msg, (ulong)(data.LowLimit ?? 0), 3);

        // Below-low-limit output mapping
        NacMappingData lowOut = data.BelowLowLimitOutput!;
        // Every output mapping is 4 bytes: bus, subaddress and a 2-byte device number. Missing
        // parts are sent as zero.
        msg.Add(lowOut.BusAddress);
        msg.Add(lowOut.SubAddress ?? 0);
        TcUtility.AddUInt16(msg, lowOut.DeviceNumber ?? 0);

        // High limit: 3-byte HSU count
        TcUtility.AddProtocolNum(msg, (ulong)(data.HighLimit ?? 0), 3);
        NacMappingData highOut = data.HighLimitOutput!;
        msg.Add(highOut.BusAddress);
        msg.Add(highOut.SubAddress ?? 0);
        TcUtility.AddUInt16(msg, highOut.DeviceNumber ?? 0);

        // Region flags byte
        msg.Add(data.RegionFlags);

        // Below-min-HSU limit + output
        TcUtility.AddProtocolNum(msg, (ulong)(data.MinHsuInRegion ?? 0), 3);
        NacMappingData belowMinOut = data.BelowMinHsuOutput!;
        msg.Add(belowMinOut.BusAddress);
        msg.Add(belowMinOut.SubAddress ?? 0);
        TcUtility.AddUInt16(msg, belowMinOut.DeviceNumber ?? 0);

        // Max-HSU limit + output
        TcUtility.AddProtocolNum(msg, (ulong)(data.MaxHsuInRegion ?? 0), 3);
        NacMappingData maxOut = data.MaxHsuOutput!;
        msg.Add(maxOut.BusAddress);
        msg.Add(maxOut.SubAddress ?? 0);
        TcUtility.AddUInt16(msg, maxOut.DeviceNumber ?? 0);

        // Warning timer: 2-byte
        TcUtility.AddUInt16(msg, data.HsuWarningTime ?? 0);

        // HSU Warning output
        NacMappingData hsuWarnOut = data.HsuWarningOutput!;
        msg.Add(hsuWarnOut.BusAddress);
        msg.Add(hsuWarnOut.SubAddress ?? 0);
        TcUtility.AddUInt16(msg, hsuWarnOut.DeviceNumber ?? 0);

        // HSU Alarm output
        NacMappingData hsuAlarmOut = data.HsuAlarmOutput!;
        msg.Add(hsuAlarmOut.BusAddress);
        msg.Add(hsuAlarmOut.SubAddress ?? 0);
        TcUtility.AddUInt16(msg, hsuAlarmOut.DeviceNumber ?? 0);

        // Alarm level bytes, pad to 6
        foreach (byte alarmLevelFlags in data.AlarmLevels)
            msg.Add(alarmLevelFlags);
        // Fewer than 6 alarm levels are padded with zeros so the timezone keeps its offset. For
        // example, 4 levels get 2 zero bytes.
        for (int i = data.AlarmLevels.Count; i < 6; i++)
            msg.Add(0);

        // Timezone assignment (2-byte)
        TcUtility.AddUInt16(msg, data.Timezone ?? 0);

        // Wrap in NAC shell header using parent DGP number
        int dgpNo = UidHelper.GetParentNumber(_msg.DeviceUid);
        // The NAC is reached through its parent DGP.
        List<byte> fullMsg = DoNacPacket(msg, dgpNo);

        return Task.FromResult((IList<byte[]>?)new List<byte[]> { fullMsg.ToArray() });
    }
}
