#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Handles UAG user configuration send requests by processing user lists based on group changes and 
    /// sending credential configurations for each user.
    /// </summary>
    [Config(DeviceType.UAGUserConfig)]
    internal partial class UpdateUagUsersConfig : SendCredentialConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateUagUsersConfig"/> class.
        /// </summary>
        /// <param name="commsConnection">The communication connection instance.</param>
        public UpdateUagUsersConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        /// <summary>
        /// Processes a list of users and sends configuration updates for each user.
        /// </summary>
        /// <param name="usersToUpdate">A list of user IDs to update.</param>
        /// <returns>The result of the operation.</returns>
        private async Task<ErrorCode> ProcessUserList(IList<int> usersToUpdate)
        {
            var erc = ErrorCode.NoError;
            foreach (var userId in usersToUpdate)
            {
                // Only holders for which the default-credential check returns true are sent; the
                // rest are skipped without affecting the result.
                if (await CheckAndApplyDefaultCredentialAsync(userId))
                {
                    // The message carries this user's credentials on the controller, as the base sends them.
                    var packets = await GetUserPacketsQuery(null).Where(p => p.Id == userId).ToListAsync();
                    packets.AddRange(await GetUserPacketsQuery(null, true).Where(p => p.Id == userId).ToListAsync());
                    _msg.DeviceData = JsonSerializer.Serialize(packets);
                    erc = await base.ExecuteCommandAsync();
                    // First send error ends the loop and is returned; with no users, or none
                    // passing the check, the result is NoError.
                    if (erc != ErrorCode.NoError) break;
                }
            }
            return erc;
        }
    }
}
