/*
 * Two permission-filtered lookups on the region/device service: each first loads the current
 * user's login permission, then builds one or more LINQ queries that keep only rows whose region
 * is visible (full access, or region id in the permitted list). GetListByMapType joins region maps
 * to regions, and GetBranchIdsAsync merges child-device ids with some devices' own ids for the
 * given sites.
 */
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        public async Task<IList<RegionDto>> GetListByMapType(RegionMapType regionMapType, int id)
        {
            var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            // The inner join drops maps whose region row is missing, and internal regions are
            // excluded before the permission test.
            var output = await (from map in _regionMapRepository.GetAll()
                                join reg in _regionRepository.GetAll() on map.RegionId equals reg.Id
                                where !reg.Internal && regionMapType == map.MapType && id == map.PrimaryId
                                && (currentPermission.FullAccess || currentPermission.RegionIds.Contains(reg.Id))
                                select new RegionDto
                                {
                                    Id = reg.Id,
                                    Name = reg.Name,
                                }).ToListAsync();
            return output;
        }

        /// <summary>
        /// A null siteIds returns an empty list without querying, and an empty list matches no
        /// device.
        /// </summary>
        public async Task<List<int>> GetBranchIdsAsync(IList<int>? siteIds)
        {
            var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            if (siteIds != null)
            {
                // The type, site and region filters apply to the parent device c, but d's id is
                // returned, so a child is kept by its parent's site and region whatever its own.
                var bay = await (from c in _deviceRepository.GetAll()
                            join d in _deviceRepository.GetAll() on c.Id equals d.ParentId
                            where (int)c.Type != 9
                            && c.SiteId != null
                            && siteIds.Contains((int)c.SiteId)
                            && (c.RegionId == null || currentPermission.FullAccess || currentPermission.RegionIds.Contains((int)c.RegionId))
                            select d.Id).ToListAsync();

                // Type-1 devices at the sites are then added by their own id, with the same region
                // rule.
                var some = await (from c in _deviceRepository.GetAll()
                                  where (int)c.Type == 1
                                  && c.SiteId != null
                                  && siteIds.Contains((int)c.SiteId)
                                  && (c.RegionId == null || currentPermission.FullAccess || currentPermission.RegionIds.Contains((int)c.RegionId))
                                  select c.Id).ToListAsync();

                // No de-duplication is done, so an id found by both queries appears twice.
                bay.AddRange(some);
                return bay;
            }
            return new List<int>();
        }
    }

}
