/*
 * Moves a card holder's credentials onto the controllers of a new UAG by giving each credential a
 * user number on each of those controllers. The target controllers are found through UAG maps and
 * controller access groups. The credential's user numbers on every other controller are deleted
 * and saved before any new numbers are handed out. Each missing controller then gets the lowest
 * free number under a shared semaphore, limited by a per-controller capacity from device config,
 * and each new number is saved before the semaphore is released.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities;

[AbpAuthorize("Pages.CardHolders", "Pages.Reports", "Pages.HistoryLogs")]
public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
{
    /// <summary>
    /// Card Holder'ın kimlik bilgilerini yeni UAG'nin controller'larına atar.
    /// 1) Card Holder'ın kimlik bilgisi yoksa hiçbir şey yapmaz.
    /// 2) Yeni UAG dışındaki controller'lardaki UserNumber kayıtlarını siler.
    /// 3) Henüz atanmamış controller'larda kapasite dahilinde ilk boş UserNo'yu ayırır.
    /// </summary>
    public async Task AssignCardHolderToUAGAsync(int newUagId, int cardholderId)
    {
        using var db = quadavanServiceDbContext.CreateDbContext();
        // Only non-deleted UAG maps for newUagId count; if none match, the list is empty and every
        // existing user number of the credentials is removed below.
        var newControllerIds = await db.MELLALIOMaps
            .Join(db.ControllerAccessGroups,
                m => m.MELLALIOId,
                mellalio => mellalio.Id,
                (m, mellalio) => new { m, mellalio })
            .Where(x => x.m.MapType == MELLALIOMapType.UAG
                     && x.m.PrimaryId == newUagId
                     && !x.m.IsDeleted)
            .Select(x => x.mellalio.ControllerId)
            .Distinct()
            .ToListAsync();

        var credentialIds = await db.Credentials
            .Where(c => c.CardHolderId == cardholderId && !c.IsDeleted)
            .Select(c => c.Id)
            .ToListAsync();

        // With no live credentials, nothing is removed or assigned.
        if (!credentialIds.Any())
            return;

        foreach (var credentialId in credentialIds)
        {
            var oldAssignments = await db.UserNumbers
                .Where(u => u.CredentialId == credentialId && !newControllerIds.Contains(u.ControllerId))
                .ToListAsync();

            db.UserNumbers.RemoveRange(oldAssignments);
        }

        // Deletions are saved first so the used-number queries below no longer see them, letting
        // freed numbers be reused.
        await db.SaveChangesAsync();

        foreach (var credentialId in credentialIds)
        {
            // Controllers the credential already has a number on are skipped, so a credential
            // never gets two numbers on one controller.
            var existingControllerIds = await db.UserNumbers
                .Where(u => u.CredentialId == credentialId)
                .Select(u => u.ControllerId)
                .ToListAsync();

            foreach (var controllerId in newControllerIds.Where(cid => !existingControllerIds.Contains(cid)))
            {
                // The static semaphore serializes number allocation with any other code that waits
                // on the same semaphore.
                await quadavanCommonListAppServiceBase._sem.WaitAsync();
                try
                {
                    var usedNumbers = await db.UserNumbers
                        .Where(u => u.ControllerId == controllerId)
                        .Select(u => u.UserNo)
                        .ToListAsync();
                    // New rows are saved while the semaphore is held; any row still unsaved must be
                    // counted too, or two credentials could share a number.
                    usedNumbers.AddRange(db.UserNumbers.Local
                        .Where(u => u.ControllerId == controllerId && db.Entry(u).State == EntityState.Added)
                        .Select(u => u.UserNo));

                    // 2000 is kept when there is no base config (SubType null or 0) or its
                    // UserCapacity is not positive.
                    var userCapacity = 2000;
                    var enrollConfig = await db.DeviceConfigs
                        .Where(d => d.DeviceId == controllerId && (d.SubType == null || d.SubType == 0))
                        .Select(d => d.ConfigData)
                        .FirstOrDefaultAsync();
                    if (enrollConfig != null)
                    {
                        var parsed = System.Text.Json.JsonSerializer.Deserialize<quadavan.ServiceCore.Shared.EnrollmentConfig>(enrollConfig);
                        if (parsed is { UserCapacity: > 0 })
                            userCapacity = parsed.UserCapacity;
                    }

                    // A full controller is skipped and the credential gets no number there;
                    // continue still runs the finally block.
                    if (usedNumbers.Count >= userCapacity)
                        continue;

                    // Count below capacity means at least one number from 1 to capacity is free,
                    // so First cannot throw; for example, used {1, 2, 4} gives 3.
                    var emptySlot = Enumerable.Range(1, userCapacity).Except(usedNumbers).First();

                    await db.UserNumbers.AddAsync(new UserNumber
                    {
                        CredentialId = credentialId,
                        ControllerId = controllerId,
                        UserNo = emptySlot,
                        TenantId = _tenantId,
                        CreationTime = DateTime.Now
                    });
                    await db.SaveChangesAsync();
                }
                finally
                {
                    // Released in finally so a skip or an exception does not leave the semaphore
                    // held.
                    quadavanCommonListAppServiceBase._sem.Release();
                }
            }
        }

        await db.SaveChangesAsync();
    }
}
