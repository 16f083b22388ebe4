/*
 * Encodes an assigned RAS record from JSON into one NAC packet under the assigned-RAS sub-header.
 * The record holds the device number, bus format, model, options, the AperioEAC byte and a name 30
 * wide, and DoNacPacket wraps it for the parent NAC.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using Microsoft.Extensions.Logging;

namespace quadavan.Services.SendConfig;
[Config(DeviceType.AssignedRasNac)]
class SendNacAssignedRasConfig : SendNacSubHeaderConfig
{
    public SendNacAssignedRasConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _subHeader = GalbevexProtocol.SubHeader.AssignedRasSubHeader;
    }
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        List<byte> devicePacket = new();
        var data = JsonSerializer.Deserialize<NacAssignedRasData>(configData);

        int deviceNum = _msg.DeviceUid.GetDeviceNumber();
        devicePacket.Add((byte)deviceNum);

        devicePacket.Add(data.BusFormat);
        devicePacket.AddUInt16(data.DeviceModel);
        devicePacket.Add(data.Options);
        // A null AperioEAC is sent as 0, so the byte is always present.
        devicePacket.Add(data.AperioEAC ?? 0);

        devicePacket.AddString(GetDeviceName(), 30);

        int nacNo = _msg.DeviceUid.GetParentNumber();

        var nacPacket = DoNacPacket(devicePacket, nacNo);

        return Task.FromResult<IList<byte[]>>(new List<byte[]>() { nacPacket.ToArray() });
    }
}
