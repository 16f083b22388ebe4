/*
 * Manages which regions users, devices and cardholders belong to, and pages through a region's
 * sub-regions. Every assignment is a RegionMap row, in which MapType picks the kind of owner,
 * PrimaryId holds the owner's id and RegionId holds the region. Devices and cardholders also keep
 * one RegionId of their own: the system default when nothing is assigned, the single region when
 * there is one, and a shared internal region from GetInternalGeneratedRegionAsync when there are
 * several. Repository methods work inside the ambient unit of work. The Background methods open
 * their own DbContext and commit with a single SaveChangesAsync at the end.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Asp.Versioning;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Win32.SafeHandles;
using NUglify.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {

        /// <summary>
        /// Pages through the child regions of region input.Id. A SubRegion map links a child
        /// (PrimaryId) to its parent (RegionId). The optional Filter matches against either Name or
        /// Notes.
        /// </summary>
        public async Task<GetRegionForViewDto> GetSubRegionsForView(GetSubRegionsInput input)
        {
            var filteredRegions = _regionRepository.GetAll().WhereIf(!input.Filter.IsNullOrEmpty(),
                rg => rg.Name.Contains(input.Filter) || rg.Notes.Contains(input.Filter))
                .Where(rg => _regionMapRepository.GetAll().Any(m => m.MapType == RegionMapType.SubRegion && m.RegionId == input.Id && m.PrimaryId == rg.Id));


            // Sorting is a Dynamic LINQ string and defaults to "id asc". PageBy applies the skip
            // count and the page size from input.
            var pagedFilteredRegions = filteredRegions
              .OrderBy(input.Sorting ?? $"id asc")
              .PageBy(input);


            // Region holds the first matching sub-region as the query returns it, fully mapped.
            // Regions below holds only Id and Name for the requested page.
            var region = await filteredRegions.FirstOrDefaultAsync();
            GetRegionForViewDto output = new() { Region = ObjectMapper.Map<RegionDto>(region) };
            var dtos = await pagedFilteredRegions
                        .Select(x => new RegionDto
                        {
                            Id = x.Id,
                            Name = x.Name
                        })
                        .ToListAsync();
            output.Regions = dtos;
            // TotalCount counts the filtered set before paging, so the client can size its pager.
            // Together these make three separate database queries.
            output.TotalCount = await filteredRegions.CountAsync();

            return output;
        }


        /// <summary>
        /// ABP lets a caller in who holds either of these permissions, because
        /// RequireAllPermissions is false by default. If no region has input.Id, the DTO's Region
        /// is whatever the mapper produces from null.
        /// </summary>
        [AbpAuthorize("Pages.DeviceStatuses", "Pages.Administration.Regions")]
        public async Task<GetRegionForViewDto> GetRegionForView(EntityDto input)
        {

            var region = _regionRepository.GetAll()
                .Where(rg => rg.Id == input.Id).FirstOrDefault();

            var output = new GetRegionForViewDto { Region = ObjectMapper.Map<RegionDto>(region) };


            return output;
        }


        /// <summary>
        /// Either grants full access by mapping the user to the internal "FullAccessRegion", or
        /// replaces the user's region maps with exactly userPermissionDto.RegionIds. Both paths end
        /// by refreshing the user's cached permissions.
        /// </summary>
        public async Task SetUserRegionsPermission(UserPermissionDto userPermissionDto)
        {
            // The full-access region is created on first use, so the lookup and the insert
            // together guarantee that an id exists before any user map refers to it.
            var fullAccessRegion = await _regionRepository.FirstOrDefaultAsync(x => x.Internal == true && x.Name == "FullAccessRegion");
            if (fullAccessRegion is null)
            {
                fullAccessRegion = new Region
                {
                    Internal = true,
                    Name = "FullAccessRegion",
                    TenantId = AbpSession.TenantId,
                    Notes = "Internal generated for full access region",
                };
                if (AbpSession.TenantId is not null)
                {
                    fullAccessRegion.TenantId = AbpSession.TenantId;

                }

                // InsertAndGetIdAsync saves the region so that the generated Id can be used in the
                // user map below.
                int id = await _regionRepository.InsertAndGetIdAsync(fullAccessRegion);
                fullAccessRegion.Id = id;
            }


            // Granting full access only adds the full-access map when it is missing. It leaves the
            // user's other region maps in place.
            if (userPermissionDto.FullAccess)
            {
                var mappedFulLAccess = await _regionMapRepository.FirstOrDefaultAsync(x => x.MapType == RegionMapType.user && x.RegionId == fullAccessRegion.Id && x.PrimaryId == userPermissionDto.UserId);
                if (mappedFulLAccess is null)
                {
                    await _regionMapRepository.InsertAsync(new RegionMap { PrimaryId = (int)userPermissionDto.UserId, RegionId = fullAccessRegion.Id, MapType = RegionMapType.user, });
                }
            }
            else
            {
                List<RegionMap> mappedRegions = await _regionMapRepository.GetAll()
                    .Where(x => x.MapType == RegionMapType.user && x.PrimaryId == userPermissionDto.UserId).ToListAsync();
                List<string> addedRegions = new();
                List<string> removedRegions = new();

                // Maps whose region is no longer requested are gathered as removed names for the
                // audit. The region is looked up by id, so a map that points to a missing region
                // would fail on region.Name.
                mappedRegions.ExceptBy(userPermissionDto.RegionIds, x => x.RegionId).ForEach(x =>
                {
                    var region = _regionRepository.FirstOrDefault(r => r.Id == x.RegionId);
                    removedRegions.Add(region.Name);
                    userPermissionDto.RegionIds.Remove(x.RegionId);
                });
                // Requested ids that have no map yet get inserted. Example: current maps {3,5} and
                // requested {5,7} give removed "3" and added "7".
                var newRegionIds = userPermissionDto.RegionIds.ExceptBy(mappedRegions.Select(x => x.RegionId).ToList(), x => x).ToList();
                foreach (var newRegionId in newRegionIds)
                {
                    await _regionMapRepository.InsertAsync(new RegionMap { PrimaryId = (int)userPermissionDto.UserId, RegionId = newRegionId, MapType = RegionMapType.user, });
                    var region = _regionRepository.FirstOrDefault(r => r.Id == newRegionId);
                    addedRegions.Add(region.Name);

                }
                // ExecuteDeleteAsync runs straight against the database rather than waiting for
                // SaveChanges. It deletes every user map whose region is outside RegionIds,
                // including the full-access map when its id is not listed, so turning FullAccess
                // off drops it.
                await _regionMapRepository.GetAll().Where(x =>
                x.MapType == RegionMapType.user &&
                 x.PrimaryId == userPermissionDto.UserId &&
                 !userPermissionDto.RegionIds.Contains(x.RegionId)).ExecuteDeleteAsync();

                // The audit is built from the target user's id and name, with the current session
                // user as the actor. AbpSession.UserId must be set, or the int cast throws.
                UserAuditHelper userAuditHelper = new();
                var user = await UserManager.GetUserByIdAsync(userPermissionDto.UserId);
                userAuditHelper.InitUserAudit(userPermissionDto.UserId, (int)AbpSession.UserId, user?.FullName, DbActionType.Modified);

                userAuditHelper.AddRegionChangesLog(addedRegions, removedRegions);

                // An audit entry is sent only when at least one region was added or removed.
                if (addedRegions.Count > 0 || removedRegions.Count > 0)
                {
                    await userAuditHelper.SendAuditLog();
                }
            }


            // Runs on both branches, so cached permissions reflect the new maps.
            _servicePermissionManager.RefreshUserPermission(userPermissionDto.UserId);
        }

        /// <summary>
        /// Reads back what SetUserRegionsPermission stored. A user who holds the full-access map
        /// reports FullAccess with an empty RegionIds list, even if other maps still exist.
        /// </summary>
        public async Task<UserPermissionDto> GetUserRegionsPermission(long userId)
        {
            var output = new UserPermissionDto { UserId = userId, RegionIds = new List<int>() };
            // The full-access region id comes from the permission manager rather than from a name
            // lookup, unlike in SetUserRegionsPermission.
            var fullAccessRegionId = await _servicePermissionManager.GetFullAccessRegionIdAsync();

            List<RegionMap> mappedRegions = await _regionMapRepository.GetAll()
            .Where(x => x.MapType == RegionMapType.user && x.PrimaryId == userId).ToListAsync();

            output.FullAccess = mappedRegions.Any(x => x.RegionId == fullAccessRegionId);
            if (!output.FullAccess)
            {
                mappedRegions.ForEach(item => output.RegionIds.Add(item.RegionId));
            }

            return output;
        }


        /// <summary>
        /// Joins regions to their maps and returns Id and Name for each region mapped to owner id
        /// under the given map type. Device and cardholder ids share PrimaryId, so the map type is
        /// what separates them.
        /// </summary>
        private async Task<IList<RegionDto>> GetAssignedRegions(int id, RegionMapType regionMapType)
        {
            return await (from region in _regionRepository.GetAll()
                          join map in _regionMapRepository.GetAll() on region.Id equals map.RegionId
                          where map.PrimaryId == id && map.MapType == regionMapType
                          select new RegionDto
                          {
                              Id = region.Id,
                              Name = region.Name
                          }).ToListAsync();
        }
        public Task<IList<RegionDto>> GetDeviceRegions(EntityDto entityDto)
        {
            return GetAssignedRegions(entityDto.Id, RegionMapType.device);
        }

        public Task<IList<RegionDto>> GetCardHolderRegions(EntityDto entityDto)
        {
            return GetAssignedRegions(entityDto.Id, RegionMapType.cardholders);
        }

        /// <summary>
        /// Replaces a device's region maps with input.RegionIds and records the difference as
        /// Region change logs.
        /// </summary>
        [HttpPost]
        public async Task UpdateDeviceRegions(AssignRegionsDto input)
        {
            // The handler runs after the unit of work completes, so the audit is sent only for
            // committed changes. Any failure is logged instead of being thrown to the caller.
            _unitOfWorkManager.Current.Completed += _unitOfWorkManager_CompletedAsync;
            async void _unitOfWorkManager_CompletedAsync(object? sender, EventArgs args)
            {
                try
                {
                    if (_regionAuditHelper.GetUmsAuditInfo().ChangeLogs?.Count > 0)
                    {
                        await _regionAuditHelper.SendAuditLog();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }

            var device = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            if (device != null)
            {
                // The old region ids must be read before the delete below, because ChangesTracker
                // needs them to compute what was added and removed.
                var assignedRegionsOld = await _regionMapRepository.GetAll().Where(map => map.MapType == RegionMapType.device && map.PrimaryId == device.Id).Select(map => map.RegionId).ToListAsync();

                await _regionMapRepository.GetAll().Where(x => x.MapType == RegionMapType.device && x.PrimaryId == input.Id).ExecuteDeleteAsync();

                // Sets the device's own RegionId: 0 ids give the system default, 1 id gives that
                // id, and more than one gives a shared internal region. For example, [4,2] gives
                // the region named "[2,4]".
                if (input.RegionIds.Count == 0)
                {
                    device.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                }
                else if (input.RegionIds.Count == 1)
                {
                    device.RegionId = input.RegionIds[0];
                }
                else
                {
                    device.RegionId = await GetInternalGeneratedRegionAsync(input.RegionIds);
                }

                // An empty selection still leaves one map, to the system default region, so a
                // device is never without a map.
                if (input.RegionIds.Count == 0)
                {
                    await _regionMapRepository.InsertAsync(new RegionMap { MapType = RegionMapType.device, RegionId = CachedManager.Instance.GetSystemDefaultRegionId(), PrimaryId = device.Id });
                }
                else
                {
                    foreach (var reg in input.RegionIds)
                    {
                        await _regionMapRepository.InsertAsync(new RegionMap { MapType = RegionMapType.device, RegionId = reg, PrimaryId = device.Id });
                    }
                }

                await _regionAuditHelper.InitRegionAuditAsync(device, (int)AbpSession.UserId.Value, _deviceRepository);

                // Compares the old ids with input.RegionIds using AreEqual. When the selection is
                // emptied, the old regions show up as removed, while the default-region map does
                // not show up as added.
                ChangesTracker<int, int> changesTracker = new ChangesTracker<int, int>(assignedRegionsOld, input.RegionIds, AreEqual);
                if (changesTracker.AddedItems != null)
                {
                    foreach (var newReg in changesTracker.AddedItems)
                    {
                        // Each id is resolved to a name for the log. A region id that no longer
                        // exists makes region.Name throw.
                        var region = await _regionRepository.FirstOrDefaultAsync(newReg);
                        _regionAuditHelper.Add(new ChangeLog { Field = "Region", Old = "None", New = region.Name });
                    }
                }
                if (changesTracker.RemovedItems != null)
                {
                    foreach (var removedReg in changesTracker.RemovedItems)
                    {
                        var region = await _regionRepository.FirstOrDefaultAsync(removedReg);
                        _regionAuditHelper.Add(new ChangeLog { Field = "Region", Old = region.Name, New = "None" });
                    }
                }
            }
        }

        /// <summary>
        /// Plain integer equality, passed to ChangesTracker as its comparer.
        /// </summary>
        private bool AreEqual(int arg1, int arg2)
        {
            return arg1 == arg2;

        }

        /// <summary>
        /// Replaces all of a cardholder's region maps. Returns the cardholder's new RegionId, or
        /// null when no cardholder has input.Id.
        /// </summary>
        public async Task<int?> UpdateCardHolderRegions(AssignRegionsDto input)
        {
            var cardHolder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);

            if (cardHolder != null)
            {
                await _regionMapRepository.GetAll().Where(x => x.MapType == RegionMapType.cardholders && x.PrimaryId == input.Id).ExecuteDeleteAsync();

                // A null or empty list falls back to the system default region, and its map is
                // added, so a cardholder always keeps at least one map.
                if (input.RegionIds == null || input.RegionIds.Count == 0)
                {
                    cardHolder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                    await AddCardholderRegionMap(cardHolder);
                }
                else
                {
                    if (input.RegionIds.Count == 1)
                    {
                        cardHolder.RegionId = input.RegionIds[0];
                    }
                    else
                    {
                        cardHolder.RegionId = await GetInternalGeneratedRegionAsync(input.RegionIds);

                    }
                    foreach (var reg in input.RegionIds)
                    {
                        await _regionMapRepository.InsertAsync(new RegionMap { MapType = RegionMapType.cardholders, RegionId = reg, PrimaryId = cardHolder.Id });
                        var regModel = await _regionRepository.FirstOrDefaultAsync(reg);
                    }
                }
            }

            return cardHolder?.RegionId;
        }

        /// <summary>
        /// Adds input.RegionIds to a cardholder's existing maps without removing any.
        /// input.RegionIds must not be null, since Except throws on null.
        /// </summary>
        public async Task<int?> AddCardholderAssignedRegions(AssignRegionsDto input)
        {
            var cardHolder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);

            if (cardHolder != null)
            {
                var assignedRegionIds = await _regionMapRepository.GetAll().Where(map => map.MapType == RegionMapType.cardholders && map.PrimaryId == input.Id).Select(map => map.RegionId).ToListAsync();
                // Only ids not yet mapped are inserted. Example: existing [2] and input [2,6] give
                // newRegionIds [6] and a merged [2,6], so RegionId becomes the internal region
                // "[2,6]" and only the map for 6 is inserted.
                var newRegionIds = input.RegionIds.Except(assignedRegionIds).ToList();
                assignedRegionIds?.AddRange(newRegionIds);

                if (assignedRegionIds == null || assignedRegionIds.Count == 0)
                {
                    cardHolder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                    await AddCardholderRegionMap(cardHolder);
                }
                else
                {
                    if (assignedRegionIds.Count == 1)
                    {
                        cardHolder.RegionId = assignedRegionIds[0];
                    }
                    else
                    {
                        cardHolder.RegionId = await GetInternalGeneratedRegionAsync(assignedRegionIds);
                    }
                    foreach (var reg in newRegionIds)
                    {
                        await _regionMapRepository.InsertAsync(new RegionMap { MapType = RegionMapType.cardholders, RegionId = reg, PrimaryId = cardHolder.Id });
                    }
                }
            }
            return cardHolder?.RegionId;
        }

        /// <summary>
        /// Works like AddCardholderAssignedRegions, but on its own DbContext outside the request's
        /// unit of work. userId picks which UmsCustomMap rows of type RegionChange are cleared.
        /// </summary>
        public async Task AddCardholderAssignedRegionsBackground(AssignRegionsDto input, int userId)
        {
            // The context is disposed when the method ends, so all work has to be saved before
            // then.
            using var db = quadavanServiceDbContext.CreateDbContext();
            var cardHolder = await db.CardHolders.FirstOrDefaultAsync(x => x.Id == input.Id);

            if (cardHolder != null)
            {
                var assignedRegionIds = await db.RegionMaps.Where(map => map.MapType == RegionMapType.cardholders && map.PrimaryId == input.Id).Select(map => map.RegionId).ToListAsync();
                var newRegionIds = input.RegionIds.Except(assignedRegionIds).ToList();
                assignedRegionIds?.AddRange(newRegionIds);

                if (assignedRegionIds == null || assignedRegionIds.Count == 0)
                {
                    cardHolder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                    await AddCardholderRegionMap(cardHolder, db);
                }
                else
                {
                    if (assignedRegionIds.Count == 1)
                    {
                        cardHolder.RegionId = assignedRegionIds[0];
                    }
                    else
                    {
                        // Uses the overload that takes db, so a newly created internal region goes
                        // through the same context.
                        cardHolder.RegionId = await GetInternalGeneratedRegionAsync(assignedRegionIds, db);
                    }
                    foreach (var reg in newRegionIds)
                    {
                        await db.RegionMaps.AddRangeAsync(new List<RegionMap> { new RegionMap { MapType = RegionMapType.cardholders, RegionId = reg, PrimaryId = cardHolder.Id } });
                    }
                }
                // The interpolated values are sent as database parameters. This raw delete runs at
                // once, before SaveChangesAsync commits the map and cardholder changes.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)DbActionType.RegionChange}");

                await db.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Removes the listed regions from a cardholder and recomputes RegionId from the maps that
        /// remain. Example: assigned [2,6,9] with input [6] leaves [2,9] and the internal region
        /// "[2,9]".
        /// </summary>
        public async Task<int?> RemoveCardholderAssignedRegions(AssignRegionsDto input)
        {
            var cardHolder = await _cardHolderRepository.FirstOrDefaultAsync(input.Id);
            if (cardHolder != null)
            {
                // The remaining set is worked out by excluding input.RegionIds in the query,
                // before anything is deleted.
                var assignedRegions = await _regionMapRepository.GetAll().Where(map => map.MapType == RegionMapType.cardholders && map.PrimaryId == input.Id && !input.RegionIds.Contains(map.RegionId)).Select(map => map.RegionId).ToListAsync();

                // When nothing remains, the cardholder gets the default region and its map, so it
                // never ends up with no map.
                if (assignedRegions == null || assignedRegions.Count == 0)
                {
                    cardHolder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                    await AddCardholderRegionMap(cardHolder);
                }
                else
                {
                    if (assignedRegions.Count == 1)
                    {
                        cardHolder.RegionId = assignedRegions[0];
                    }
                    else
                    {
                        cardHolder.RegionId = await GetInternalGeneratedRegionAsync(assignedRegions);
                    }
                }

                // The delete comes last and only matches input.RegionIds, so the default-region
                // map just added is kept unless the default id is itself in the input.
                await _regionMapRepository.DeleteAsync(x => x.MapType == RegionMapType.cardholders && x.PrimaryId == cardHolder.Id && input.RegionIds.Contains(x.RegionId));
            }

            return cardHolder?.RegionId;
        }

        /// <summary>
        /// Background version of RemoveCardholderAssignedRegions on its own DbContext. Removals,
        /// the new RegionId and any default map are all committed by the final SaveChangesAsync.
        /// </summary>
        public async Task RemoveCardholderAssignedRegionsBackground(AssignRegionsDto input, int userId)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var cardHolder = await db.CardHolders.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (cardHolder != null)
            {
                var assignedRegions = await db.RegionMaps.Where(map => map.MapType == RegionMapType.cardholders && map.PrimaryId == input.Id && !input.RegionIds.Contains(map.RegionId)).Select(map => map.RegionId).ToListAsync();

                if (assignedRegions == null || assignedRegions.Count == 0)
                {
                    cardHolder.RegionId = CachedManager.Instance.GetSystemDefaultRegionId();
                    await AddCardholderRegionMap(cardHolder, db);
                }
                else
                {
                    if (assignedRegions.Count == 1)
                    {
                        cardHolder.RegionId = assignedRegions[0];
                    }
                    else
                    {
                        cardHolder.RegionId = await GetInternalGeneratedRegionAsync(assignedRegions, db);
                    }
                }
                // RemoveRange only marks the rows. They are deleted when SaveChangesAsync runs.
                db.RegionMaps.RemoveRange(db.RegionMaps.Where(x => x.MapType == RegionMapType.cardholders && x.PrimaryId == cardHolder.Id && input.RegionIds.Contains(x.RegionId)));
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {userId} and MapType = {(int)DbActionType.RegionChange}");

                await db.SaveChangesAsync();
            }
        }



        /// <summary>
        /// Callers must set cardHolder.RegionId first, or the cast from a null int? throws.
        /// </summary>
        private async Task AddCardholderRegionMap(CardHolder cardHolder)
        {
            await _regionMapRepository.InsertAsync(new RegionMap
            {
                MapType = RegionMapType.cardholders,
                RegionId = (int)cardHolder.RegionId,
                PrimaryId = cardHolder.Id
            });
        }

        /// <summary>
        /// Only adds the map to db. The caller's SaveChangesAsync persists it.
        /// </summary>
        private async Task AddCardholderRegionMap(CardHolder cardHolder, quadavanDbContext db)
        {
            await db.RegionMaps.AddRangeAsync(new List<RegionMap> { new RegionMap
            {
                MapType = RegionMapType.cardholders,
                RegionId = (int)cardHolder.RegionId,
                PrimaryId = cardHolder.Id
            } });
        }

        private async Task AddDeviceRegionMap(Device device)
        {
            await _regionMapRepository.InsertAsync(new RegionMap
            {
                MapType = RegionMapType.device,
                RegionId = (int)device.RegionId,
                PrimaryId = device.Id
            });
        }

        /// <summary>
        /// Unlike the cardholder overload, this one saves db itself right after adding the map.
        /// </summary>
        private async Task AddDeviceRegionMap(Device device, quadavanDbContext db)
        {
            await db.RegionMaps.AddRangeAsync(new List<RegionMap> { new RegionMap
            {
                MapType =  RegionMapType.device,
                RegionId = (int)device.RegionId,
                PrimaryId = device.Id
            }
            });
            await db.SaveChangesAsync();
        }
        /// <summary>
        /// Returns one region id that stands for a set of regions. A single id is returned as is. A
        /// set with several ids reuses or creates an internal region named by the sorted ids as
        /// JSON.
        /// </summary>
        public async Task<int> GetInternalGeneratedRegionAsync(IList<int> regionIds)
        {
            if (regionIds.Count == 1)
            {
                return regionIds.First();
            }

            // If the set contains id 1, it returns 1 and no combined region is looked up or
            // created.
            if (regionIds.Contains(1))
            {
                return 1;
            }
            // Sorting a copy keeps the caller's list unchanged and makes the name independent of
            // order. Both [9,2,5] and [5,9,2] become "[2,5,9]". Duplicates stay in, so [2,2] gives
            // "[2,2]".
            var sortedIds = new List<int>(regionIds);
            sortedIds.Sort();
            var autoName = JsonSerializer.Serialize(sortedIds);
            // Only internal regions are matched, so a user-created region that happens to have the
            // same name is never reused.
            var region = await _regionRepository.FirstOrDefaultAsync(x => x.Name == autoName && x.Internal);
            if (region != null)
            {
                return region.Id;
            }
            // The new region is saved immediately to get its Id. An empty list would produce a
            // region named "[]", so callers only pass two or more ids.
            return await _regionRepository.InsertAndGetIdAsync(new Region
            {
                Name = autoName,
                Internal = true,
                TenantId = AbpSession.TenantId,
            });
        }

        /// <summary>
        /// Picks the lowest id from the list that GetRegionIds returns for regionId, or returns
        /// regionId itself when that list is empty.
        /// </summary>
        public async Task<int?> GetSingleRegionAsync(int? regionId)
        {
            var regionPartition = await GetRegionIds(regionId);
            if (regionPartition.Any())
            {
                regionPartition.Sort();
                return regionPartition[0];
            }
            return regionId;
        }

    }
}
