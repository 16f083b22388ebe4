/*
 * Sends the name from GetDeviceName to the panel, addressed by an MtPanel UID built from the
 * controller id.
 */
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.PanelName)]
internal class SendPanelName : SendBaseConfig
{
    public SendPanelName(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        // The message's DeviceUid is replaced by a ControllerUnknown UID for this controller
        // before GetDeviceName is called.
        _msg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ControllerUnknown, 0, _controllerId);
        var name = GetDeviceName();
        var retUid = UidHelper.BuildDeviceUid(DeviceType.MtPanel, _controllerId, 16);
        // The send result is not checked.
        await SendEntityNameAsync(retUid, name);
        return ErrorCode.ErrorNone;
    }
}
