/*
 * Builds the repeat-config payload for a lift floor input mapping from its JSON. The payload holds
 * the sub-header, the floor index from the base class, the device's own number, then the mapped
 * input's bus address, sub-address and 16-bit device number.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;

/// <summary>
/// eACS(129) TEC_CFG_SERVICE_NAC_LIFT_FLOOR_INPUT_MAPPING_ID(185)
/// </summary>
[Config(DeviceType.NacLiftFloorInputMapping)]
class SendNacLiftFloorInputMappingConfig : SendSubHeaderLiftConfig
{
    public SendNacLiftFloorInputMappingConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _subHeader = GalbevexProtocol.SubHeader.FloorInput;
    }

    protected override List<byte> GetRepeatConfigPayload(string configData)
    {
        NacLiftFloorInputMappingData data = JsonSerializer.Deserialize<NacLiftFloorInputMappingData>(configData);
        // A null JSON result or an absent mapped input gives null instead of a payload.
        if (data != null && data.MappedInput != null)
        {
            List<byte> list = new List<byte>();
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            int floorIndex = GetDoorLiftIndex();

            list.Add((byte)_subHeader);
            list.Add((byte)floorIndex);
            list.Add((byte)deviceNumber);

            list.Add(data.MappedInput.BusAddress);
            // A missing sub-address or device number is sent as 0, so every field keeps its
            // position.
            list.Add(data.MappedInput.SubAddress.GetValueOrDefault());
            TcUtility.AddUInt16(list, data.MappedInput.DeviceNumber.GetValueOrDefault());

            return list;
        }

        return null;
    }
}
