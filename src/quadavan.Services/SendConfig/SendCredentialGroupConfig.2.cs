/*
 * Sends a credential group's user records to a controller, keyed by the group number taken from
 * the message's device UID. An Update command gathers the group's user packets from two queries
 * and sends them in one batch. Any other command looks up the user numbers that this controller
 * holds for the group's live credentials and deletes each one from the controller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.CredentialGroup)]
    class SendCredentialGroupConfig : SendUserConfig
    {
        public SendCredentialGroupConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var errorCode = ErrorCode.Success;
            // The device-number part of the UID is the credential group id that the queries below
            // filter on.
            var credentialGroupId = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            if (_msg.ConfigCommand == ConfigCommand.Update)
            {
                var userPackets = await GetUserPacketsQuery(credentialGroupId, false).ToListAsync();
                // The second query's results are appended after the first query's results, so they
                // are sent last in the same batch.
                var deletedPackets = await GetUserPacketsQuery(credentialGroupId, true).ToListAsync();

                userPackets.AddRange(deletedPackets);

                // An empty combined list is still passed on; the error code comes wholly from
                // SendUsers.
                errorCode = await SendUsers(userPackets);
                userPackets = null;
            }
            else
            {
                // The join matches credential id and also requires the user number's controller to
                // be this connection's _controllerId, so only user numbers held by this controller
                // are returned. Deleted credentials are excluded.
                var users = await (from num in _dbContext.UserNumbers
                                  join card in _dbContext.Credentials on new { num.CredentialId, num.ControllerId } equals
                                           new { CredentialId = card.Id, ControllerId = _controllerId }
                                  where card.CredentialGroupId == credentialGroupId && !card.IsDeleted
                                  select num.UserNo).ToListAsync();

                // Send cards to be deleted
                foreach (var userId in users)
                {
                    // errorCode is overwritten on each pass, so the value returned reflects only
                    // the last deletion. It stays Success when no user numbers are found.
                    errorCode = await DeleteUserCconfig(userId);
                }
            }
            return errorCode;
        }
    }
}
