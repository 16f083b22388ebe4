/*
 * Sends holiday type configuration as a name only. The message's device UID is first rebuilt with
 * controller 0 and the same device number, and a delete removes only the stored entity name for
 * that rebuilt UID.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.HolidayType)]
class SendHolidayTypeConfig : SendNameOnlyConfig
{
    public SendHolidayTypeConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }
    public override Task<ErrorCode> ExecuteCommandAsync()
    {
        _msg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.HolidayType, 0, UidHelper.GetDeviceNumber(_msg.DeviceUid));
        return base.ExecuteCommandAsync();
    }

    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        return await DeleteEntityNameAsync(_msg.DeviceUid);
    }
}
