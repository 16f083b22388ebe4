/*
 * Builds one CI_VAULT_UNITS packet from a JSON vault area setting, sending either a single area or
 * an area group. The body is always two bytes, and unlike the door and lift encoders no unit shell
 * header is added here.
 */
using System.Text.Json;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using DeviceType = quadavan.ServiceCommon.DeviceType;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.TecomVaultArea)]
internal class SendVaultAreaConfig : SendPanelCommonConfig
{
    public SendVaultAreaConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }
    
    protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
    {
        var buf = new List<byte>();

        var vaultAreaData = JsonSerializer.Deserialize<VaultAreaData>(configData);
        // A positive Area wins and is sent as [Area, 0]; with Area 0 the body is [0, AreaGroup],
        // so Area 5 gives [5, 0] and Area 0 with AreaGroup 2 gives [0, 2].
        if (vaultAreaData.Area > 0)
        {
            buf.Add(vaultAreaData.Area);
            buf.Add(0);
        }
        else
        {
            buf.Add(0);
            buf.Add(vaultAreaData.AreaGroup);
        }

        // The length byte is always 2 here.
        var msg = new List<byte>() { (byte)Cmd.CI_VAULT_UNITS, (byte)buf.Count };
        msg.AddRange(buf);

        return Task.FromResult<IList<byte[]>>(new List<byte[]>{msg.ToArray()});
    }
}
