/*
 * Handles the UAG device type. It takes a device number from the message UID and collects the ids
 * of cardholders mapped to it. It then sends each user's configuration through the base
 * SendUserConfig, rewriting the message UID as a controller user UID for each user and stopping at
 * the first error.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using quadavan.EntityFrameworkCore;
using System.Linq;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.US3000UAG)]
internal class UpdateMellalioUsersConfig : SendUserConfig
{
    public UpdateMellalioUsersConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        var mellalioId = UidHelper.GetDeviceNumber(_msg.DeviceUid);

        // Primary maps hold a UAG id, so PrimaryId is matched against the cardholder's UAGId, and
        // only UAG-linked cardholders count.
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

        // Additional maps hold a cardholder id, matched on Id. Unlike the primary query, this one
        // does not filter on UAGLinked.
        var additionalUsers = await _dbContext.MELLALIOMaps.Join
                (
                    _dbContext.CardHolders,
                    map => map.PrimaryId,
                    u => u.Id,
                    (map, u) => new { map, u }
                ).Where(x => (int)x.map.MapType == (int)CardHolderUAGMapTypeEnum.Additional
                    && x.u.IsDeleted == false
                    && x.map.MELLALIOId == mellalioId)
            .Select(x => x.u.Id).ToListAsync();

        // Ids are not de-duplicated, so a cardholder found by both queries is processed twice.
        usersToUpdate.AddRange(additionalUsers);


        return await ProcessUserList(usersToUpdate);
    }

    private async Task<ErrorCode> ProcessUserList(IList<int> usersToUpdate)
    {
        // An empty list sends nothing and returns NoError.
        var result = ErrorCode.NoError;

        foreach (int userNo in usersToUpdate)
        {
            // The message is modified in place, so after the loop it keeps the last processed
            // user's UID.
            _msg.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.US3000CCU, _controllerId, userNo);

            result = await base.ExecuteCommandAsync();

            // The first failing user's code is returned and the remaining users are not sent.
            if (result != ErrorCode.NoError)
                break;
        }

        return result;
    }
}
