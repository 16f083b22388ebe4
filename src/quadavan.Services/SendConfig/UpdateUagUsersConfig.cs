/*
 * Handles the MELLALIO device type. It collects UAG-linked, undeleted cardholders mapped to the
 * device number in the message UID. For each one, it counts credentials in groups 1-16. Only users
 * with fewer than 16 have their credential packets serialized into the message and sent by the
 * base SendCredentialConfig, stopping at the first error.
 */
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.US3000MELLALIO)]
internal class UpdateUagUsersConfig : SendCredentialConfig
{
    public UpdateUagUsersConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var mellalioId = UidHelper.GetDeviceNumber(_msg.DeviceUid);

        // Both queries require UAGLinked. A Primary map holds a UAG id (joined on the cardholder's
        // UAGId); an Additional map holds a cardholder id.
        var usersToUpdate = await _dbContext.MELLALIOMaps.Join
            (
                _dbContext.CardHolders,
                map => map.PrimaryId,
                u => u.UAGId,
                (map, u) => new { map, u }
                ).Where(x => (int)x.map.MapType == (int)CardHolderUAGMapTypeEnum.Primary
                    && x.u.IsDeleted == false
                    && x.map.MELLALIOId == mellalioId
                    && x.u.UAGLinked == true)
            .Select(x => x.u.Id).ToListAsync();

        var additionalUsers = await _dbContext.MELLALIOMaps.Join
                (
                    _dbContext.CardHolders,
                    map => map.PrimaryId,
                    u => u.Id,
                    (map, u) => new { map, u }
                ).Where(x => (int)x.map.MapType == (int)CardHolderUAGMapTypeEnum.Additional
                    && x.u.IsDeleted == false
                    && x.map.MELLALIOId == mellalioId
                    && x.u.UAGLinked == true)
            .Select(x => x.u.Id).ToListAsync();

        // Ids are not de-duplicated, so a user matched by both queries is checked and possibly
        // sent twice.
        usersToUpdate.AddRange(additionalUsers);

        return await ProcessUserList(usersToUpdate);
    }

    private async Task<ErrorCode> ProcessUserList(IList<int> usersToUpdate)
    {
        // An empty list, or one where every user is skipped, returns NoError.
        var erc = ErrorCode.NoError;

        foreach (int userId in usersToUpdate)
        {
            if (await CheckAndApplyDefaultCredentialAsync(userId))
            {
                // The message carries this user's credentials on the controller, as the base sends them.
                var packets = await GetUserPacketsQuery(null).Where(p => p.Id == userId).ToListAsync();
                // The packets from the second query form, with the true flag, are appended to the
                // first for the same user, and both are sent together.
                packets.AddRange(await GetUserPacketsQuery(null, true).Where(p => p.Id == userId).ToListAsync());
                // DeviceData is replaced for each user, so the message keeps only the last sent
                // user's packets.
                _msg.DeviceData = JsonSerializer.Serialize(packets);
                erc = await base.ExecuteCommandAsync();
                // The first error stops the loop and is returned.
                if (erc != ErrorCode.NoError)
                    break;
            }
        }

        return erc;
    }

    /// <summary>
    /// Counts credential rows, not distinct group ids. Sixteen rows sharing only 15 groups would
    /// pass as complete, while 3 rows in 3 groups gives a count of 3 and triggers a send.
    /// </summary>
    private async Task<bool> CheckAndApplyDefaultCredentialAsync(int userId)
    {
        // Fetch current credentials for the user (check all groups 1-16)
        var credGroups = await _dbContext.Credentials
            .Where(c => c.CardHolderId == userId && c.CredentialGroupId >= 1 && c.CredentialGroupId <= 16)
            .Select(c => c.CredentialGroupId)
            .ToListAsync();

        bool needsUpdate = false;

        // Check if any of the 16 groups is missing
        if (credGroups.Count < 16)
        {
            needsUpdate = true;
            _logger.LogInformation("User {UserId} is missing credential groups - will send defaults", userId);
        }
        else
        {
            _logger.LogDebug("User {UserId} has all 16 credential groups assigned", userId);
        }

        return needsUpdate;
    }
}
