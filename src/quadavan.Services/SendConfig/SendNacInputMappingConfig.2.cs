/*
 * Encodes one NAC input mapping into a single packet, framed by DoNacPacket with the parent number
 * taken from the uid. The sub-header is fixed in the constructor.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using quadavan.Entities.Enums;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.InputMapping)]
class SendNacInputMappingConfig : SendNacSubHeaderConfig
{
    public SendNacInputMappingConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _subHeader = TecomProtocol.SubHeader.NacInputMapping;
    }
    
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var payload = new List<byte>();
        
        NacInputMappingData? mappingData = System.Text.Json.JsonSerializer.Deserialize<NacInputMappingData>(configData);
        var devNumber = UidHelper.GetParentNumber(_msg.DeviceUid);

        // On panels other than Nac1500 and NacDoorLift, DoorNumber is rebased to the parent's
        // block of four doors starting at 17. Parent 2 gives a start of (2-1)*4+17 = 21, so door
        // 22 becomes 22-21+1 = 2.
        if (_nodeType != PanelModel.Nac1500 && _nodeType != PanelModel.NacDoorLift)
        {
            int doorIndexStart = (devNumber - 1) * 4 + 17;
            mappingData.DoorNumber = (byte)(mappingData.DoorNumber - doorIndexStart + 1);
        }

        int inputIndex = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        // The payload holds the input index from the uid, the input type and the door number. The
        // mapped input's bus, sub address and UInt16 device number follow, with nulls sent as 0.
        payload.Add((byte)inputIndex); 
        
        payload.Add(mappingData.InputType);
        payload.Add(mappingData.DoorNumber);
        
        payload.Add(mappingData.MappedInput.BusAddress);
        payload.Add(mappingData.MappedInput.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, mappingData.MappedInput.DeviceNumber ?? 0);

        var bytes = DoNacPacket(payload, devNumber);
        return Task.FromResult<IList<byte[]>>(new List<byte[]> { bytes.ToArray() });
    }
}
