/*
 * Resends users and credentials to a panel. SendAllUsersConfig sends the all-users and
 * user-credentials create requests, runs its base class's command, then sends a credentials-all
 * request when its option is 0 or 2. SendAllCredentialsConfig walks the database user packets,
 * allocating user numbers where they are missing, and sends each packet. If the panel answers
 * Busy, it queues a new credentials-all request carrying that user's card id and stops. Otherwise
 * it ends with a download-complete message and a finished event.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;
using EventCode = quadavan.ServiceCommon.EventCode;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.User)]
    class SendAllUsersConfig : SendAllAccessGroupsConfig
    {
        public SendAllUsersConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Returns Ok whatever the base command reports.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var option = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.UsersAll, _controllerId), ConfigCommand.Create);
            await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.UserCredentials, _controllerId), ConfigCommand.Create);
            await base.ExecuteCommandAsync();

            // if credential options more than user no need to check every user credential local credentialAll will do it
            if(option == 2 || option == 0)
                await SendConfigAsync(UidHelper.BuildDeviceUid(DeviceType.CredentialsAll, _controllerId));           

            return ErrorCode.Ok;
        }
    }

    [Config(DeviceType.CredentialsAll)]
    class SendAllCredentialsConfig : SendUserConfig
    {
        public SendAllCredentialsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task RaiseSendingEventAsync(string? reason = null)
        {
            return RaiseSendingEventAsync(EventCode.CredentialsDownloadStarted, reason);
        }

        /// <summary>
        /// NAC models delete by the uid's device number under the Database sub-header; other models
        /// use the inherited delete.
        /// </summary>
        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode erc = ErrorCode.Ok;
            
            if (TcUtility.IsNACModel(_nodeType))
            {
                erc = await SendNacDeleteCommand(SubHeader.Database, UidHelper.GetDeviceNumber(deviceUid));
            } else
            {
                erc = await base.SendDeleteConfig(deviceUid);
            }

            return erc;
        }

        /// <summary>
        /// Options 0 marks a full download, so the panel's user records are cleared first through
        /// the user COS key uid. A request re-queued after Busy carries a card id in Options and,
        /// when that id is nonzero, skips this clear.
        /// </summary>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = ErrorCode.Ok;
                       
            // send delete all and fetch all user details
            if (_msg.Options == 0)
            {
                var deviceUid = UidHelper.BuildDeviceUid(DeviceType.UserCosKey, _controllerId);
                await SendDeleteConfig(deviceUid);
            }

            // Credential packets come first, followed by those fetched with includeNoCredential,
            // and the combined list is processed in that order.
            var credentials = await GetUserPacketsQuery().ToListAsync();
            var normalUsers = await GetUserPacketsQuery(includeNoCredential: true).ToListAsync();
            credentials.AddRange(normalUsers);

            foreach (var user in credentials)
            {
                // if no access group then user or credential should not sent to panel
                if (user.PanelAccessGroups == null)
                    continue;

                user.StartDate = user.StartDate.ApplyUtcDateTimeKind();
                user.EndDate = user.EndDate.ApplyUtcDateTimeKind();

                // A missing or zero user number is allocated and stored against the card id before
                // sending. If allocation yields 0 or less, the packet is not sent, and a failure
                // event and a warning are raised instead.
                if ((user.UserNo == null) || (user.UserNo == 0))
                {
                    user.UserNo = await GetNextAvailableUserNumber();
                    if (user.UserNo > 0)
                        await AddUserNumber(user.CardId, user.UserNo.Value);
                }
                
                // Only Busy stops the loop: any other result, errors included, moves on to the
                // next user.
                if (user.UserNo > 0)
                {
                    erc = await SendUserPacketAsync(user);
                    if (erc != ErrorCode.Busy)
                        continue;

                    // On Busy, a fresh credentials-all request is queued with this user's card id
                    // as Options. The method then returns Ok at once, without the
                    // download-complete message or the finished event.
                    await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg
                    {
                        ConfigCommand = ConfigCommand.Create,
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.CredentialsAll, _controllerId),
                        Options = user.CardId
                    });
                    return ErrorCode.Ok;
                }

                // there is no space for new user or user may not be added
                await RaiseSendingEventAsync(EventCode.UserDownloadFailed, $"[{user.Id}:{user.PanelUserName}]");
                _logger.LogWarning($"Unable to allocate user number for controller {_controllerId}");

            }
            
            // Download complete for both user & credential
            erc = await SendDownloadUserComplete();
            
            await RaiseSendingEventAsync(EventCode.CredentialsDownloadFinished);

            return erc;
        }

        /// <summary>
        /// NAC models use the NAC download-complete command; other models get a one-byte Database
        /// payload of 1.
        /// </summary>
        private async Task<ErrorCode> SendDownloadUserComplete()
        {
            if (TcUtility.IsNACModel(_nodeType))
            {
                return await SendNacDownloadComplete(SubHeader.Database);
            }
            else
            {
                var payload = new List<byte> { 1 };
                return await SendPayload(Header.Database, payload);
            }
        }
    }
}
