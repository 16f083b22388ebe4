#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Entities;
using quadavan.Helpers;
using quadavan.Services.Helpers;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Handles MELLALIO user configuration send requests by processing user lists based on group changes.
    /// </summary>
    [Config(DeviceType.MELLALIOUserConfig)]
    internal class UpdateMellalioUsersConfig : SendUserConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateMellalioUsersConfig"/> class.
        /// </summary>
        /// <param name="commsConnection">The communication connection instance.</param>
        public UpdateMellalioUsersConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        /// <summary>
        /// Executes the MELLALIO user configuration update command.
        /// </summary>
        /// <returns>The result of the operation.</returns>
        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var mellalioId = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            // Cardholders linked through a user access group: map rows of type 1 whose primary id
            // is a group id, keeping only undeleted holders flagged as group-linked.
            var query = (from map in _dbContext.MELLALIOMaps
                        join u in _dbContext.CardHolders on map.PrimaryId equals u.UAGId
                        where map.MapType == 1 && !u.IsDeleted && map.MELLALIOId == mellalioId && u.UAGLinked == true
                        select u.Id);
            var usersToUpdate = await query.ToListAsync();
            // Cardholders mapped directly: type 0 rows whose primary id is the cardholder id
            // itself.
            var uags = (from map in _dbContext.MELLALIOMaps
                        join u in _dbContext.CardHolders on map.PrimaryId equals u.Id
                        where map.MapType == 0 && !u.IsDeleted && map.MELLALIOId == mellalioId
                        select u.Id);
            var query3 = await uags.ToListAsync();
            // Direct ids follow group ids; a holder found both ways stays in the list twice and is
            // sent twice.
            usersToUpdate.AddRange(query3);

            var erc = await ProcessUserList(usersToUpdate);
            return erc;
        }
        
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
                // Each pass rewrites the message device uid to the cardholder, so after the loop
                // it names the last holder tried, not the group.
                _msg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.CardHolder, _controllerId, userId);
                erc = await base.ExecuteCommandAsync();
                // Stops at the first failing holder; later holders are not sent and that error
                // code is returned. An empty list returns NoError.
                if (erc != ErrorCode.NoError) break;
            }
            return erc;
        }
    }
}
