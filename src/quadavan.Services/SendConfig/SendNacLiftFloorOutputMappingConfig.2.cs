/*
 * Uses the same layout as the floor input mapping, but for a lift floor output. The JSON is read
 * as an output mapping, and its mapped output's address fills the fields after the sub-header,
 * floor index and device number.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;

/// <summary>
/// eACS(129) TEC_CFG_SERVICE_NAC_LIFT_FLOOR_OUTPUT_MAPPING_ID(184)
/// </summary>
[Config(DeviceType.NacLiftFloorOutputMapping)]
class SendNacLiftFloorOutputMappingConfig : SendSubHeaderLiftConfig
{
    public SendNacLiftFloorOutputMappingConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _subHeader = GalbevexProtocol.SubHeader.FloorOutput;
    }

    protected override List<byte> GetRepeatConfigPayload(string configData)
    {
        NacLiftFloorOutputMappingData data = JsonSerializer.Deserialize<NacLiftFloorOutputMappingData>(configData);
        // Nothing is encoded when the JSON is null or lacks a mapped output; the method returns
        // null.
        if (data != null && data.MappedOutput != null)
        {
            List<byte> list = new List<byte>();
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            int floorIndex = GetDoorLiftIndex();

            list.Add((byte)_subHeader);
            list.Add((byte)floorIndex);
            // The device number comes from the device UID and is cast to a byte, so only its low
            // eight bits are sent.
            list.Add((byte)deviceNumber);

            list.Add(data.MappedOutput.BusAddress);
            list.Add(data.MappedOutput.SubAddress.GetValueOrDefault());
            TcUtility.AddUInt16(list, data.MappedOutput.DeviceNumber.GetValueOrDefault());

            return list;
        }

        return null;
    }
}
