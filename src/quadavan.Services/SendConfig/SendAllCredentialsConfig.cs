/*
 * Sends a controller's user credentials. The run can start by clearing all users, then collects
 * two sets of user packets and gives each sendable user a panel user number if it lacks one. Each
 * user is sent in turn. A PENDING result hands the rest of the work to a newly queued message, and
 * the run stops there. Otherwise the run ends with a download-complete marker and a sent event.
 * The delete and completion steps differ between NAC and other panel models.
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

[Config(DeviceType.USER_USER_COUNT)]
internal class SendAllCredentialsConfig : SendUserConfig
{
    public SendAllCredentialsConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    protected override Task RaiseSendingEventAsync(string reason = null)
    {
        return RaiseSendingEventAsync(EventCode.PANEL_USER_CREDENTIALS_SENDING, reason);
    }

    /// <summary>
    /// NAC models use their own delete command, keyed by the device number taken from the uid.
    /// Other models fall back to the inherited delete.
    /// </summary>
    protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
    {
        var erc = ErrorCode.SUCCESSFUL;
        if (TcUtility.IsNACModel(_nodeType))
        {
            erc = await SendNacDeleteCommand(SubHeader.LOAD_USER_INFO, UidHelper.GetDeviceNumber(deviceUid));
        }
        else
        {
            erc = await base.SendDeleteConfig(deviceUid);
        }
        return erc;
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var erc = ErrorCode.SUCCESSFUL;
        if (_msg.Options == 0) //Delete all and send all users
        {
            //send the delete all users
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.USER_MAX_USER_COUNT, _controllerId, 0);
            await SendDeleteConfig(deviceUid);
        }

        List<UserPacket> credentials = await GetUserPacketsQuery(null).ToListAsync();
        // The second query (flag true) is appended after the first, so its users are sent only
        // after every user from the first query.
        List<UserPacket> addPoolUsers = await GetUserPacketsQuery(null, true).ToListAsync();
        credentials.AddRange(addPoolUsers);

        foreach (var user in credentials)
        {
            //if userno is 0, it is not valid one
            if (user.PanelAccessGroups != null)
            {
                // Both dates get their kind set to UTC before the packet is encoded.
                user.StartDate = user.StartDate.ApplyUtcDateTimeKind();
                user.EndDate = user.EndDate.ApplyUtcDateTimeKind();
                //do not publish any credential events from here
                if (user.UserNo == null || user.UserNo == 0)
                {
                    // A result of 0 or less leaves UserNo unusable. The check below then fails,
                    // and the user falls through to the error event and warning.
                    user.UserNo = await GetNextAvailableUserNumber();
                    if (user.UserNo > 0)
                    {
                        // Get next user number is always assigns a different number than the panel user number, so we need to update it
                        // This is to avoid PIN mismatch issue #964.
                        // Issue #969 has been raised to redesign this logic in the future.
                        await AddUserNumber(user.CardId, (int)user.UserNo);
                    }
                }

                if (user.UserNo > 0)
                {
                    erc = await SendUserPacketAsync(user);
                    // Any result other than PENDING moves straight on to the next user. This means
                    // the error event below is raised only for users who still have no number.
                    if(erc != ErrorCode.PENDING)
                    {
                        continue;
                    }
                    // On PENDING, a PUT for USER_USER_COUNT is queued, which is the type this
                    // class handles. The user's CardId goes in Options, so that run skips the
                    // delete-all unless CardId is 0. This run then returns SUCCESSFUL without
                    // sending the completion marker or the sent event.
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg { ConfigCommand = ConfigCommand.PUT, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.USER_USER_COUNT, _controllerId, 0), Options = user.CardId});
                    return ErrorCode.SUCCESSFUL;
                }

                await RaiseSendingEventAsync(EventCode.PANEL_USER_ERROR, $"[{user.Id}:{user.PanelUserName}]");
                _logger.LogWarning($"Unable to allocate user number for controller {_controllerId}");
            }
        }
        // Per-user results are overwritten here, so the returned code reflects only the completion
        // marker.
        erc = await SendDownloadUserComplete();
        await RaiseSendingEventAsync(EventCode.PANEL_USER_CREDENTIALS_SENT);
        return erc;
    }

    private async Task<ErrorCode> SendDownloadUserComplete()
    {
        if (!TcUtility.IsNACModel(_nodeType))
        {
            // Non-NAC panels get a single control-flag byte telling them not to initialize their
            // user cache.
            var dataToSend = new List<byte>() { (byte)ControlFlag.CONTROL_FLAG_DONT_INITIALIZE_USER_CACHE };
            return await SendPayload(Header.USER_DEVICE_CONFIG_COMMAND, dataToSend);
        }
        return await SendNacDownloadComplete(SubHeader.LOAD_USER_INFO);
    }
}
