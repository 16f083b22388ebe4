/*
 * Encodes vault area JSON into one frame: the command byte 0x41, a length byte, and two data bytes
 * that name either an area or an area group. Unlike the door and lift frames, no unit shell header
 * is added.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.VaultArea)]
class SendVaultAreaConfig : SendPanelCommonConfig
{
    public SendVaultAreaConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var lstData = new List<byte>();

        var vaultAreaData = JsonSerializer.Deserialize<VaultAreaData>(configData);

        // An area above 0 is sent as [Area, 0]; otherwise the group is sent as [0, AreaGroup], so
        // Area 0 with AreaGroup 3 gives 0x41 0x02 0x00 0x03.
        if (vaultAreaData.Area > 0)
        {
            lstData.Add(vaultAreaData.Area);
            lstData.Add(0);
        }
        else
        {
            lstData.Add(0);
            lstData.Add(vaultAreaData.AreaGroup);
        }

        var lstConfigData = new List<byte>
        {
            0x41,
            (byte)lstData.Count
        };
        lstConfigData.AddRange(lstData);

        return Task.FromResult<IList<byte[]>>(new List<byte[]> { lstConfigData.ToArray() });
    }
}
