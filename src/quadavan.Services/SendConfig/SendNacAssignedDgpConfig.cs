/*
 * Encodes an assigned DGP record from JSON into one or two packets. The first packet is always the
 * NAC record (device number, device type, model, options and name), which DoNacPacket wraps for
 * the parent NAC. A second, nested DGP options packet is added only when options bit 0 is set and
 * the model is Dgp48L or Dgp48H. Otherwise PackSubDgpOptionsData returns an empty array, which the
 * caller drops.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;
[Config(DeviceType.AssignedDgpNac)]
class SendNacAssignedDgpConfig : SendNacSubHeaderConfig
{
    public SendNacAssignedDgpConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _subHeader = GalbevexProtocol.SubHeader.AssignedDgpSubHeader;
    }
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var data = JsonSerializer.Deserialize<NacAssignedDgpData>(configData);

        IList<byte[]> result = new List<byte[]>();
        result.Add(PackAssignedDgpData(data));


        // Pack dgp option data
        byte[] dgpOptions = PackSubDgpOptionsData(data);
        if (dgpOptions != null && dgpOptions.Length > 0)
        {
            result.Add(dgpOptions);
        }


        return Task.FromResult(result);
    }

    byte[] PackAssignedDgpData(NacAssignedDgpData assignedDgpPacket)
    {
        List<byte> devicePacket = new();

        int deviceNum = _msg.DeviceUid.GetDeviceNumber();
        devicePacket.Add((byte)deviceNum);

        devicePacket.Add(assignedDgpPacket.Device);
        devicePacket.AddUInt16(assignedDgpPacket.DeviceModel);
        devicePacket.Add(assignedDgpPacket.Options);

        devicePacket.AddString(GetDeviceName(), 30);

        int nacNo = _msg.DeviceUid.GetParentNumber();

        return DoNacPacket(devicePacket, nacNo).ToArray();
    }

    byte[] PackSubDgpOptionsData(NacAssignedDgpData assignedDgpData)
    {
        List<byte> packet = new();

        // Bit 0 of Options turns the sub options packet on, so Options 0x03 passes this check and
        // 0x02 does not.
        if ((assignedDgpData.Options & 0x01) > 0)
        {
            DgpModel model = (DgpModel)(assignedDgpData.DeviceModel);
            if (model == DgpModel.Dgp48L || model == DgpModel.Dgp48H)
            {
                packet = PackSubDgpOptions(assignedDgpData);
            }
        }

        return packet.ToArray();
    }

    List<byte> PackSubDgpOptions(NacAssignedDgpData assignedDgpData)
    {
        var dgpOptions = assignedDgpData.DgpOptions;
        // If DgpOptions is missing from the JSON, default-constructed values are used, so all four
        // bytes are still sent.
        dgpOptions ??= new DgpOptionsData();

        List<byte> value = new() { (byte)dgpOptions.EolResistor, (byte)dgpOptions.InputResetTimer, (byte)dgpOptions.SirenMode, (byte)dgpOptions.InputExpTypes };

        // The 0x74 tag and a length of 4 come before the four option bytes, giving 6 bytes before
        // the headers are added.
        List<byte> packet = new() { 0x74, (byte)(value.Count) };
        packet.AddRange(value);

        int deviceNum = _msg.DeviceUid.GetDeviceNumber();
        AddNestedUnitShellHeader(packet, deviceNum);   // dgpNo

        return packet;
    }

    /// <summary>
    /// Inserts three nested headers in index order: an outer 0x7E addressed to the parent NAC, an
    /// inner 0x7E addressed to the DGP, then 0x7C and a zero byte. Each length byte counts
    /// everything after it, so the 6-byte options packet gets lengths 13, 10 and 7. Each address
    /// byte is the number minus 1 plus 0x80, so number 1 becomes 0x80.
    /// </summary>
    void AddNestedUnitShellHeader(List<byte> packet, int dgpNo)
    {
        int len = packet.Count;

        int parentNo = _msg.DeviceUid.GetParentNumber();

        packet.Insert(0, 0x7E);
        packet.Insert(1, (byte)(len + 0x7));
        packet.Insert(2, (byte)((parentNo - 1) + 0x80));
        packet.Insert(3, 0x7E);
        packet.Insert(4, (byte)(len + 0x4));
        packet.Insert(5, (byte)((dgpNo - 1) + 0x80));
        packet.Insert(6, 0x7C);
        packet.Insert(7, (byte)(len + 0x1));
        packet.Insert(8, 0x0);
    }
}
