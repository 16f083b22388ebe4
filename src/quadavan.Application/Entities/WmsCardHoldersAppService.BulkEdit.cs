using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    /// <summary>
    /// The UAG-change and region helpers that the bulk edit (WmsCardHoldersAppService.4.cs) calls, on the
    /// MELLALIO maps, user numbers and region maps that exist (WmsCardHoldersAppService.5.cs, left out of the
    /// build, writes them against another data model).
    /// </summary>
    public partial class WmsCardHoldersAppService
    {
        //------------------------------------------------------------------
        // UAG-change helpers (called from BulkUpdateUagAsync).
        //------------------------------------------------------------------

        /// <summary>
        /// Controllers the card holder reaches: those of the access groups (MELLALIOs) of its UAG and of its
        /// own access groups.
        /// </summary>
        private static IQueryable<int> GetRoutedControllerIdsQuery(quadavanDbContext db, int cardholderId, int? uagId)
        {
            var uag = uagId ?? 0;
            return (from map in db.MELLALIOMaps
                    join mellalio in db.ControllerAccessGroups on map.MELLALIOId equals mellalio.Id
                    where (uag > 0 && map.MapType == MELLALIOMapType.UAG && map.PrimaryId == uag)
                          || (map.MapType == MELLALIOMapType.Cardholder && map.PrimaryId == cardholderId)
                    select mellalio.ControllerId)
                .Distinct();
        }

        /// <summary>
        /// Returns every controller the card holder reaches through its current UAG and its own access groups.
        /// </summary>
        private async Task<List<int>> GetControllerIdsForCardholderCurrentUagAsync(
            quadavanDbContext db,
            CardHolder cardholder)
        {
            var ids = await GetRoutedControllerIdsQuery(db, cardholder.Id, cardholder.UAGId).ToListAsync();

            // Non-positive ids are dropped.
            return ids.Where(id => id > 0).ToList();
        }

        /// <summary>
        /// For every controller of the new routing that the card holder isn't already on, the card holder
        /// is sent (the comms service gives it a user number there).
        /// </summary>
        private async Task SendAddPacketsForNewControllersAsync(
            quadavanDbContext db,
            int cardholderId,
            int newUagId,
            List<int> oldControllerIds)
        {
            // Controllers that already hold a user number of one of the card holder's credentials.
            var existingControllerIds = await (from num in db.UserNumbers
                                               join cred in db.Credentials on num.CredentialId equals cred.Id
                                               where cred.CardHolderId == cardholderId
                                               select num.ControllerId)
                .Distinct()
                .ToListAsync();

            var newControllerIds = (await GetRoutedControllerIdsQuery(db, cardholderId, newUagId).ToListAsync())
                .Where(id => id > 0 && !existingControllerIds.Contains(id) && !oldControllerIds.Contains(id))
                .ToList();

            if (newControllerIds.Count > 0)
            {
                await CardHolderServiceClient.SendUserConfigRequestAsync(cardholderId);
            }
        }

        /// <summary>
        /// The card holder's user numbers on controllers the new routing no longer reaches are deleted by
        /// the delete packets the caller sends (the comms service removes the user number when the
        /// controller confirms); here the controllers newly routed get the card holder.
        /// </summary>
        private async Task SyncUserNumbersForUagChangeAsync(
            quadavanDbContext db,
            int cardholderId,
            int newUagId)
        {
            var oldControllerIds = await (from num in db.UserNumbers
                                          join cred in db.Credentials on num.CredentialId equals cred.Id
                                          where cred.CardHolderId == cardholderId
                                          select num.ControllerId)
                .Distinct()
                .ToListAsync();

            await SendAddPacketsForNewControllersAsync(db, cardholderId, newUagId, oldControllerIds);
        }

        //------------------------------------------------------------------
        // Region assignment helpers (card holder region maps).
        //------------------------------------------------------------------

        private async Task BulkAssignRegionAsync(quadavanDbContext db, CardHolder cardholder, int regionId)
        {
            // Idempotent: skip if the link already exists.
            if (await db.RegionMaps.AnyAsync(x =>
                x.MapType == RegionMapType.CardHolder &&
                x.PrimaryId == cardholder.Id &&
                x.RegionId == regionId))
                return;

            // Only tracked here. Nothing in this method saves.
            await db.RegionMaps.AddAsync(new RegionMap
            {
                MapType = RegionMapType.CardHolder,
                RegionId = regionId,
                PrimaryId = cardholder.Id
            });

            // Recalculate cardholder.RegionId from the memberships
            var regionIds = await db.RegionMaps
                .Where(m => m.MapType == RegionMapType.CardHolder && m.PrimaryId == cardholder.Id)
                .Select(m => m.RegionId)
                .ToListAsync();
            regionIds.Add(regionId);

            cardholder.RegionId = regionIds.Count == 1
                ? regionIds[0]
                : await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
        }

        /// <summary>
        /// A no-op when the membership does not exist, which leaves RegionId unchanged.
        /// </summary>
        private async Task BulkUnassignRegionAsync(quadavanDbContext db, CardHolder cardholder, int regionId)
        {
            var map = await db.RegionMaps.FirstOrDefaultAsync(x =>
                x.MapType == RegionMapType.CardHolder && x.PrimaryId == cardholder.Id && x.RegionId == regionId);
            if (map == null) return;
            db.RegionMaps.Remove(map);

            var remainingRegionIds = await db.RegionMaps
                .Where(m => m.MapType == RegionMapType.CardHolder && m.PrimaryId == cardholder.Id && m.RegionId != regionId)
                .Select(m => m.RegionId)
                .ToListAsync();

            // A cardholder never ends with zero memberships. The system default region is set as
            // RegionId and is also added as a new membership row.
            if (remainingRegionIds.Count == 0)
            {
                cardholder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                await db.RegionMaps.AddAsync(new RegionMap
                {
                    MapType = RegionMapType.CardHolder,
                    RegionId = cardholder.RegionId.Value,
                    PrimaryId = cardholder.Id
                });
            }
            else if (remainingRegionIds.Count == 1)
            {
                cardholder.RegionId = remainingRegionIds[0];
            }
            else
            {
                // Two or more remaining memberships resolve to one generated region.
                cardholder.RegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(remainingRegionIds);
            }
        }

        /// <summary>
        /// The names of the card holder's regions, "; "-separated; deleted regions are dropped.
        /// </summary>
        private async Task<string> GetAssignedRegionNamesAsync(quadavanDbContext db, int cardholderId)
        {
            var regionMapIds = await db.RegionMaps
                .Where(m => m.MapType == RegionMapType.CardHolder && m.PrimaryId == cardholderId)
                .Select(m => m.RegionId)
                .ToListAsync();

            if (regionMapIds.Count == 0)
                return string.Empty;

            var names = await db.Regions
                .Where(r => regionMapIds.Contains(r.Id) && !r.IsDeleted)
                .Select(r => r.Name)
                .ToListAsync();

            return string.Join("; ", names.Distinct());
        }
    }
}
