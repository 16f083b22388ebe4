/*
 * Gives derived activity modules raw SQL helpers for the UmsCardholderActivity table, plus a check
 * for cardholder-deleted events. Each helper builds a parameterised statement, runs it with
 * ExecuteSqlRawAsync and then calls SaveChangesAsync on the same context. Most helpers use the
 * caller's context. DeleteCardholderActivity instead creates and disposes its own, so it can be
 * called without one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

internal abstract class CardholderActivityModule : ServiceModuleBase
{
    protected async Task UpdateCardholderActivity(quadavanDbContext dbContext, CardholderActivity entity)
    {
        // Writes every column listed here from the entity, matching on entity.Id. A row with no
        // matching Id is left unchanged and nothing is raised.
        var sql = "update UmsCardholderActivity set DeviceUid=@DeviceUid, EventCode=@EventCode, RegionId=@RegionId, TimeStamped=@TimeStamped, WarningRaised=@WarningRaised, Expired=@Expired, EventDescription=@EventDescription where Id=@Id";

        object[] parameters =
            [
                            new SqlParameter("@Id", entity.Id),
                            new SqlParameter("@DeviceUid", entity.DeviceUid),
                            new SqlParameter("@EventCode", entity.EventCode),
                            new SqlParameter("@RegionId", entity.RegionId),
                            new SqlParameter("@TimeStamped", entity.TimeStamped),
                            new SqlParameter("@Expired", entity.Expired),
                            new SqlParameter("@WarningRaised", entity.WarningRaised.HasValue ? (object)entity.WarningRaised : DBNull.Value),
                            new SqlParameter("@EventDescription", entity.EventDescription is null ? (object)DBNull.Value : entity.EventDescription)
            ];

        await dbContext.Database.ExecuteSqlRawAsync(sql, parameters);
        // The raw statement has already run by this point. This call only flushes any other
        // changes the context is tracking.
        await dbContext.SaveChangesAsync();
    }

    protected async Task ExpireCardholderActivity(quadavanDbContext dbContext, int id)
    {
        var sql = "update UmsCardholderActivity set Expired=@Expired where Id=@Id";

        object[] parameters =
            [
                new SqlParameter("@Id", id),
                new SqlParameter("@Expired", true)
            ];

        await dbContext.Database.ExecuteSqlRawAsync(sql, parameters);
        await dbContext.SaveChangesAsync();
    }

    protected async Task UpdateCardholderWarningTime(quadavanDbContext dbContext, int id, DateTime? dateTime)
    {
        var sql = "update UmsCardholderActivity set WarningRaised=@WarningRaised where Id=@Id";

        object[] parameters =
            [
                new SqlParameter("@Id", id),
                new SqlParameter("@WarningRaised", dateTime.HasValue? (object)dateTime : DBNull.Value)
            ];

        await dbContext.Database.ExecuteSqlRawAsync(sql, parameters);
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Adds one LastAccess row for each cardholder that is not deleted and has at least one
    /// non-deleted credential with Active status. DISTINCT folds several matching credentials into
    /// one row. The rows get the server's UTC time, Expired 0, RegionId 0 and EventCode 0. Nothing
    /// here skips cardholders that already have rows, so each call inserts again.
    /// </summary>
    protected async Task InitialiseCardholderActivity(quadavanDbContext dbContext)
    {
        var sql = """
            insert into UmsCardholderActivity(ActivityType, CardholderId, TimeStamped, Expired, RegionId, EventCode)
            select distinct @LastAccess, u.id, GETUTCDATE(), 0, 0, 0 from UmsCardHolder u join UmsCredential cred on u.id = cred.CardHolderId
            where u.IsDeleted = 0 and cred.IsDeleted = 0 and cred.Status = @Status
            """;

        object[] parameters =
            [
                new SqlParameter("@LastAccess", ActivityType.LastAccess),
                new SqlParameter("@Status", CredentialStatus.Active)
            ];

        await dbContext.Database.ExecuteSqlRawAsync(sql, parameters);
        await dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// All four tests must pass. For example, a UmsDbChange event for cardholder 5, with
    /// DeviceAddress equal to DbActionType.Cardholder and ControllerInfo "Delete", returns true.
    /// The same event with a CardHolderId of 0 returns false.
    /// </summary>
    protected bool IsCardholderDeletedEvent(EventCosInfo eventCosInfo)
    {
        if (eventCosInfo.EventCode == EventCode.UmsDbChange)
        {
            if (eventCosInfo.CardHolderId > 0)
            {
                if (eventCosInfo.DeviceAddress == (int)DbActionType.Cardholder)
                {
                    // Enum.TryParse accepts a member name or a numeric string. Unparseable text
                    // gives false rather than an exception.
                    if(Enum.TryParse(eventCosInfo.EventInfoData.ControllerInfo, out DbActionType dbActionType) && dbActionType == DbActionType.Delete)
                    {
                        return true;
                    }
                }
            }
            
        }
        return false;
    }

    /// <summary>
    /// Removes every activity row for the cardholder, of any activity type.
    /// </summary>
    protected async Task DeleteCardholderActivity(int cardholderId)
    {
        using var db = quadavanServiceDbContext.CreateDbContext();
        var sql = "delete from UmsCardholderActivity where CardholderId=@CardholderId";

        object[] parameters =
            [
                new SqlParameter("@CardholderId", cardholderId)
            ];

        await db.Database.ExecuteSqlRawAsync(sql, parameters);
        await db.SaveChangesAsync();
    }
}
