/*
 * Sends all user data by first sending firmware version and MC configuration requests, then
 * running the inherited access group send. For options 0 and 2, it then queues the credential
 * count send, which SendAllCredentialsConfig handles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
namespace quadavan.Services.SendConfig;

[Config(DeviceType.USER_UserInfo)]
internal class SendAllUsersConfig : SendAllAccessGroupsConfig
{
    public SendAllUsersConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        // The option is the device number of the incoming uid. SendAllPanelConfig sets it from its
        // own request.
        int option = UidHelper.GetDeviceNumber(_msg.DeviceUid);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DEVICE_FirmwareVersion, _controllerId, 0), ConfigCommand.PUT, 0);
        await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.DEVICE_MCConfiguration, _controllerId, 0), ConfigCommand.PUT, 0);
        // The count request below is sent whatever this result is, and this result is what the
        // method returns.
        ErrorCode result = await base.ExecuteCommandAsync();
        //if option is Deleteall or DeleteallandSendAll, send the delete all usercount config
        if (option == 2 || option == 0)
        {
            // Number 0 on USER_USER_COUNT is what SendAllCredentialsConfig receives as the start
            // of a full credential send.
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.USER_USER_COUNT, _controllerId, 0), ConfigCommand.PUT, 0);
        }

        return result;
    }
}
