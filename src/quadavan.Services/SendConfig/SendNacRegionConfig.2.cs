/*
 * Encodes a NAC region record into one packet wrapped by DoNacPacket. After the node and region
 * numbers it writes, in fixed order, the low limit and its output, the high limit and its output,
 * the flags byte, the minimum and maximum HSU counts with their outputs, the HSU warning time, the
 * warning and alarm outputs, six alarm-level bytes and the timezone. Each output is written as bus
 * address, sub-address and 16-bit device number.
 */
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
/// eACS(129) TEC_CFG_SERVICE_NAC_REGION_ID(172)
/// </summary>
[Config(DeviceType.NacRegion)]
class SendNacRegionConfig : SendNacSubHeaderConfig
{
    public SendNacRegionConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _subHeader = GalbevexProtocol.SubHeader.Region;
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var info = new List<byte>();
        var data = JsonSerializer.Deserialize<NacRegionData>(configData);

        int nodeNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        info.Add((byte)nodeNo);
        // A missing region number is sent as 0.
        info.Add(data.RegionNumber.GetValueOrDefault());

        // Limits and HSU counts go through AddProtocolNum with a width of 3, while the warning
        // time and timezone use AddUInt16.
        TcUtility.AddProtocolNum(info, (uint)data.LowLimit.GetValueOrDefault(), 3);

        var lowOut = data.BelowLowLimitOutput;
        info.Add(lowOut.BusAddress);
        info.Add(lowOut.SubAddress.GetValueOrDefault());
        TcUtility.AddUInt16(info, lowOut.DeviceNumber.GetValueOrDefault());

        TcUtility.AddProtocolNum(info, (uint)data.HighLimit.GetValueOrDefault(), 3);

        var highOut = data.HighLimitOutput;
        info.Add(highOut.BusAddress);
        info.Add(highOut.SubAddress.GetValueOrDefault());
        TcUtility.AddUInt16(info, highOut.DeviceNumber.GetValueOrDefault());

        info.Add(data.RegionFlags);

        TcUtility.AddProtocolNum(info, (uint)data.MinHsuInRegion.GetValueOrDefault(), 3);

        var minOutput = data.BelowMinHsuOutput;
        info.Add(minOutput.BusAddress);
        info.Add(minOutput.SubAddress.GetValueOrDefault());
        TcUtility.AddUInt16(info, minOutput.DeviceNumber.GetValueOrDefault());

        TcUtility.AddProtocolNum(info, (uint)data.MaxHsuInRegion.GetValueOrDefault(), 3);

        var highOutput = data.MaxHsuOutput;
        info.Add(highOutput.BusAddress);
        info.Add(highOutput.SubAddress.GetValueOrDefault());
        TcUtility.AddUInt16(info, highOutput.DeviceNumber.GetValueOrDefault());

        TcUtility.AddUInt16(info, data.HsuWarningTime.GetValueOrDefault());

        var warningOutput = data.HsuWarningOutput;
        info.Add(warningOutput.BusAddress);
        info.Add(warningOutput.SubAddress.GetValueOrDefault());
        TcUtility.AddUInt16(info, warningOutput.DeviceNumber.GetValueOrDefault());

        var alarmOutput = data.HsuAlarmOutput;
        info.Add(alarmOutput.BusAddress);
        info.Add(alarmOutput.SubAddress.GetValueOrDefault());
        TcUtility.AddUInt16(info, alarmOutput.DeviceNumber.GetValueOrDefault());

        foreach (var alarm in data.AlarmLevels)
        {
            info.Add(alarm);
        }
        // Pads the alarm levels to six bytes with zeros, so four levels give two zero bytes. With
        // six or more levels this loop does not run, and all levels are written as they are.
        for (int i = data.AlarmLevels.Count; i < 6; i++)
        {
            info.Add(0);
        }

        TcUtility.AddUInt16(info, data.Timezone.GetValueOrDefault());

        // The parent number from the UID is passed on for the unit shell header.
        int parentNo = UidHelper.GetParentNumber(_msg.DeviceUid);
        List<byte> obj = DoNacPacket(info, parentNo);

        return Task.FromResult<IList<byte[]>>(new List<byte[]> { obj.ToArray() });
    }
}
