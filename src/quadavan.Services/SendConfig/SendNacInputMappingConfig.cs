/*
 * Encodes one NAC input mapping as a single packet. The packet holds the input number from the
 * UID, the input type, the door number, and the mapped input's bus address, sub-address and 16-bit
 * device number. These bytes are passed to DoNacPacket with the parent element number.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.NacInputMapping)]
internal class SendNacInputMappingConfig : SendNacSubHeaderConfig
{
    public SendNacInputMappingConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _subHeader = SubHeader.ShuntPassbackEgress;
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        List<byte> payload = new();
        var data = JsonSerializer.Deserialize<NacInputMappingData>(configData);
        // The UID's parent number is used both for rebasing the door number and as the element
        // passed to DoNacPacket.
        int elementNo = UidHelper.GetParentNumber(_msg.DeviceUid);
        if (_nodeType != PanelModel.TC16NAC3DGP && _nodeType != PanelModel.TC16NAC6DGP)
        {
            int startDoorNo = ServiceCoreConsts.NacStartDoorNo(elementNo); // nac door start no starts 1
            // On these panels the door number is rebased to the element's first door; for example,
            // start door 17 and DoorNumber 18 give 2.
            data.DoorNumber = (byte)(data.DoorNumber - startDoorNo + 1);
        }

        int inputNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        payload.Add((byte)inputNo);
        payload.Add(data.InputType);
        payload.Add(data.DoorNumber);
        payload.Add(data.MappedInput.BusAddress);
        // A null sub-address or device number is sent as 0.
        payload.Add(data.MappedInput.SubAddress ?? 0);
        payload.AddUInt16(data.MappedInput.DeviceNumber ?? 0);

        var result = DoNacPacket(payload, elementNo);
        // Nothing here is awaited, so the single packet is returned in a completed task.
        return Task.FromResult<IList<byte[]>>(new List<byte[]> { result.ToArray() });
    }
}
