using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;


/// <summary>
/// eACS(129) TEC_CFG_SERVICE_NAC_SUB_HEADER_ID(170)
/// only have configured names
/// </summary>
[Config(DeviceType.AreaNac)]
[Config(DeviceType.DgpNac)]
[Config(DeviceType.Input)]
[Config(DeviceType.Output)]
class SendNameOnlyConfig : SendBaseConfig
{
    public SendNameOnlyConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    protected override Task<ErrorCode> SendEntityNameAsync(string deviceUid, string name)
    {
        DeviceType deviceType = UidHelper.GetDeviceType(deviceUid);
        // On panels other than NacPanel, names of inputs, areas and outputs are skipped and
        // reported as Ok without sending anything.
        if (deviceType == DeviceType.Input || deviceType == DeviceType.Area || deviceType == DeviceType.Output)
        {
            if (_nodeType != PanelModel.NacPanel)
            {
                return Task.FromResult(ErrorCode.Ok);
            }
        }
        return base.SendEntityNameAsync(deviceUid, name);
    }

    /// <summary>
    /// A delete sends an empty name for the current message's device rather than for the deviceUid
    /// argument.
    /// </summary>
    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        return await SendEntityNameAsync(_msg.DeviceUid, string.Empty);
    }
}
