/*
 * Sends a credential group's configuration to a controller using the user-sending steps inherited
 * from SendUserConfig. ExecuteCommandAsync takes the group number from the message's device UID.
 * On Update it gathers the group's user packets, both plain and auxiliary-tag, and sends them
 * together. On any other command it finds the user numbers on this controller whose live
 * credentials belong to the group and sends a delete for each one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using ConfigCommand = quadavan.ServiceCore.Messages.ConfigCommand;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.FT9CredentialGroup)]
    internal class SendCredentialGroupConfig : SendUserConfig
    {
        public SendCredentialGroupConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode eCode = ErrorCode.Success;

            int credentialGroupId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            if (_msg.ConfigCommand == ConfigCommand.Update)
            {
                List<UserPacket> users = await GetUserPacketsQuery(credentialGroupId).ToListAsync<UserPacket>();
                // The auxiliary-tag packets are appended after the plain ones, so both sets go out
                // in one SendUsers call.
                users.AddRange(await GetUserPacketsQuery(credentialGroupId, addAuxTags: true).ToListAsync<UserPacket>());
                eCode = await SendUsers(users);
                users = null;
            }
            else
            {
                // The join key pairs credential id with controller id, and the credential side
                // uses _controllerId, so only user numbers on this controller match; card.Id is
                // cast to int? so that both anonymous key types are the same.
                var numbers = await _dbContext.UserNumbers.Join(
                                    _dbContext.Credentials,
                                    userNumber => new { userNumber.CredentialId, userNumber.ControllerId },
                                    card => new { CredentialId = (int?)card.Id, ControllerId = _controllerId },
                                    (userNumber, card) => new { userNumber, card })

                                .Where(pair => pair.card.CredentialGroupId == credentialGroupId &&
                                                    pair.card.IsDeleted == false)
                                .Select(pair => pair.userNumber.UserNo).ToListAsync();
                // eCode is overwritten on each pass, so the result of the last delete is returned;
                // if no numbers are found, the result stays Success.
                foreach (var userId in numbers)
                {
                    eCode = await SendDeleteUserConfig(userId, true);
                }
            }

            return eCode;
        }
    }
}
