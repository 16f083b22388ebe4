/*
 * Encodes a lift floor's mapped output the same way as the input mapping, as the sub-header, lift
 * index, floor number, bus address, sub-address and two-byte device number. The lift index comes
 * from GetDoorLiftIndex and the floor number from the device UID.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.RetrieveConfig;
using RequestNetworkMessage;
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// NAC Lift Floor Output Mapping (device type 131 / 0x83).
/// Sub-header 2 = output mapping (floor output mapping).
/// </summary>
[Config(DeviceType.NacLiftFloorOutputMapping)]
internal class SendNacLiftFloorOutputMappingConfig : SendSubHeaderLiftConfig
{
    public SendNacLiftFloorOutputMappingConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _subHeader = TecomProtocol.SubHeader.NacLiftFloorOutputMapping; // 2 = Output mapping
    }

    protected override List<byte>? GetRepeatConfigPayload(string configData)
    {
        NacLiftFloorOutputMappingData? d = JsonSerializer.Deserialize<NacLiftFloorOutputMappingData>(configData);
        // No record is built when the JSON is null or lacks MappedOutput, and the null return is
        // passed back to the caller.
        if (d == null || d.MappedOutput == null) return null;
        var res = new List<byte>();
        int floorIndex  = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        int doorLiftIdx = GetDoorLiftIndex();
        res.Add((byte)_subHeader);           // 2 = output mapping
        res.Add((byte)doorLiftIdx);          // lift no
        res.Add((byte)floorIndex);           // floor number
        res.Add(d.MappedOutput.BusAddress);
        // An absent sub-address or device number is sent as zero.
        res.Add(d.MappedOutput.SubAddress ?? 0);
        TcUtility.AddUInt16(res, d.MappedOutput.DeviceNumber ?? 0);
        return res;
    }
}
