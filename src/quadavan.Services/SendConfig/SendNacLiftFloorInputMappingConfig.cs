/*
 * Turns a lift floor's JSON input-mapping config into one repeat-config record of seven bytes: the
 * sub-header, the lift index, the floor number, then the mapped input's bus address, sub-address
 * and two-byte device number. The floor number comes from the device UID, not from the JSON, and
 * the lift index comes from GetDoorLiftIndex.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.RetrieveConfig;
using RequestNetworkMessage;
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// NAC Lift Floor Input Mapping (device type 130 / 0x82).
/// Sub-header 3 = input mapping (floor input mapping).
/// </summary>
[Config(DeviceType.NacLiftFloorInputMapping)]
internal class SendNacLiftFloorInputMappingConfig : SendSubHeaderLiftConfig
{
    public SendNacLiftFloorInputMappingConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _subHeader = TecomProtocol.SubHeader.NacLiftFloorInputMapping; // 3 = Input mapping
    }

    protected override List<byte>? GetRepeatConfigPayload(string configData)
    {
        NacLiftFloorInputMappingData? d = JsonSerializer.Deserialize<NacLiftFloorInputMappingData>(configData);
        // A JSON null or a missing MappedInput gives null rather than a partial record.
        if (d == null || d.MappedInput == null) return null;
        var res = new List<byte>();
        int floorIndex  = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        int doorLiftIdx = GetDoorLiftIndex();
        // Byte casts keep only the low eight bits, so floor 260 would be sent as 4.
        res.Add((byte)_subHeader);           // 3 = input mapping
        res.Add((byte)doorLiftIdx);          // lift no
        res.Add((byte)floorIndex);           // floor number
        // Input mapping: 4 bytes
        res.Add(d.MappedInput.BusAddress);
        res.Add(d.MappedInput.SubAddress ?? 0);
        TcUtility.AddUInt16(res, d.MappedInput.DeviceNumber ?? 0);
        return res;
    }
}
