/*
 * Encodes one NAC output mapping as a single message: the output number from the device UID, the
 * output type, then the mapped bus address, sub-address and two-byte device number. DoNacPacket
 * then adds the header, length and sub-header bytes, and adds the shell header for the parent DGP
 * unless the panel is standalone.
 */
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.RetrieveConfig;
using RequestNetworkMessage;
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

/// <summary>
/// NAC Output Mapping (device type 116 / 0x74).
/// Sub-header 3, wrapped by DoNacPacket.
/// Payload: [Output No (1)] [Output Type (1)] [BusAddr (1)] [SubAddr (1)] [DevNum (2)]
/// </summary>
[Config(DeviceType.NacOutputMapping)]
internal class SendNacOutputMappingConfig : SendNacSubHeaderConfig
{
    public SendNacOutputMappingConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _subHeader = TecomProtocol.SubHeader.NacOutputMapping; // 3
    }

    protected override Task<IList<byte[]>?> EncodeConfigDataAsync(string configData)
    {
        List<byte> payload = new List<byte>();
        NacOutputMappingData? data = JsonSerializer.Deserialize<NacOutputMappingData>(configData);

        int outputNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        payload.Add((byte)outputNo);
        // A JSON null throws here, and a missing MappedOutput throws on the reads below, instead
        // of returning null.
        payload.Add(data!.OutputType);

        NacMappingData mapped = data.MappedOutput!;
        payload.Add(mapped.BusAddress);
        payload.Add(mapped.SubAddress ?? 0);
        TcUtility.AddUInt16(payload, mapped.DeviceNumber ?? 0);

        int dgpNo = UidHelper.GetParentNumber(_msg.DeviceUid);
        // The six-byte payload gives a length byte of 7 in DoNacPacket, which counts the
        // sub-header byte too.
        List<byte> msg = DoNacPacket(payload, dgpNo);

        return Task.FromResult((IList<byte[]>?)new List<byte[]> { msg.ToArray() });
    }
}
