/*
 * Encodes a NAC output mapping as a single packet: node number, output type, then the mapped
 * output's bus address, sub-address and 16-bit device number. DoNacPacket wraps these bytes using
 * the parent number taken from the device UID.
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
/// eACS(129) TEC_CFG_SERVICE_NAC_OUTPUT_MAPPING_ID(171)
/// </summary>
[Config(DeviceType.NacOutput)]
class SendNacOutputMappingConfig : SendNacSubHeaderConfig
{
    public SendNacOutputMappingConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _subHeader = GalbevexProtocol.SubHeader.FloorInput;
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var info = new List<byte>();
        var data = JsonSerializer.Deserialize<NacOutputMappingData>(configData);

        // The node number is this device's own number from its UID, while the parent number read
        // later selects the unit for the shell header.
        int nodeNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        info.Add((byte)nodeNo);
        info.Add(data.OutputType);

        var mappedData = data.MappedOutput;
        info.Add(mappedData.BusAddress);
        info.Add(mappedData.SubAddress.GetValueOrDefault());
        TcUtility.AddUInt16(info, mappedData.DeviceNumber.GetValueOrDefault());

        int dgpNo = UidHelper.GetParentNumber(_msg.DeviceUid);
        List<byte> obj = DoNacPacket(info, dgpNo);

        // Returned as an already completed one-element list, since no awaiting is needed.
        return Task.FromResult<IList<byte[]>>(new List<byte[]> { obj.ToArray() });
    }
}
