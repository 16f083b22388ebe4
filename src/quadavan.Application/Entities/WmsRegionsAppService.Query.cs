using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService
    {
        /// <summary>
        /// The permissions of the information menus the region list was asked for without (set by GetAllQuery).
        /// </summary>
        private List<string> BlockInformationMenus { get; set; }

        /// <summary>
        /// The filter of the region list that CreateQuery builds.
        /// </summary>
        private GetAllWmsCommonsInput InputFilter { get; set; }

        /// <summary>
        /// The region list ("Region_List_Query"): the user regions (not the internal, generated ones) the
        /// operator may see (all with full access), whose name or notes hold InputFilter.Filter, each marked
        /// selected by the user's list selection (in select-all mode the ids held are the ones taken out), and
        /// whether devices are assigned to it; OnlySelected keeps the selected ones. shape then orders or
        /// narrows the rows.
        /// </summary>
        private async Task<IQueryable<RegionDto>> CreateQuery(string queryName, Func<IQueryable<RegionDto>, IQueryable<RegionDto>> shape)
        {
            var input = InputFilter ?? new GetAllWmsCommonsInput();
            var selected = await _listAppService.GetSelectedList();
            var allSelected = selected.Contains(0);
            var userInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var fullAccess = userInfo.FullAccess;
            var regionIds = userInfo.RegionIds.ToList();
            var deviceMaps = _regionMapRepository.GetAll().Where(m => m.MapType == RegionMapType.Device);

            var query = _regionRepository.GetAll()
                .Where(r => !r.Internal && (fullAccess || regionIds.Contains(r.Id)))
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), r => r.Name.Contains(input.Filter) || r.Notes.Contains(input.Filter))
                .Select(r => new RegionDto
                {
                    Id = r.Id,
                    Name = r.Name,
                    Notes = r.Notes,
                    HasSubDevice = deviceMaps.Any(m => m.RegionId == r.Id),
                    Selected = allSelected != selected.Contains(r.Id)
                })
                .WhereIf(input.OnlySelected, r => r.Selected);

            return shape(query);
        }

        /// <summary>
        /// The regions the user has picked one by one for the delete; none in select-all mode (UpdateDeleteAll
        /// then tells the delete to take every region).
        /// </summary>
        private async Task<List<int>> GetUserSelectedList()
        {
            var selected = await _listAppService.GetSelectedList();
            return selected.Contains(0) ? new List<int>() : selected;
        }

        /// <summary>
        /// Whether the user's selection is select-all, the only case in which an empty list of picked regions
        /// means "delete all".
        /// </summary>
        private async Task<bool> UpdateDeleteAll()
        {
            return (await _listAppService.GetSelectedList()).Contains(0);
        }

        /// <summary>
        /// Queues the regions for the batch delete (the user's SelectedForProcess rows that
        /// ProcessBatchDeleteBackgound works through) and starts it once the unit of work has completed.
        /// </summary>
        private async Task StartBatchDeleteAsync(List<int> regionIds)
        {
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;

            await _customMapRepository.DeleteAsync(x => x.MapType == CustomMapType.SelectedForProcess && x.PrimaryId == _userId);
            foreach (var id in regionIds)
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    TenantId = _tenantId,
                    MapType = CustomMapType.SelectedForProcess,
                    PrimaryId = _userId,
                    ItemId = id
                });
            }

            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound, CancellationToken.None);
            };
        }

        /// <summary>
        /// The sites of the devices assigned to the region.
        /// </summary>
        private async Task<List<Site>> GetAssignedSiteIds(int regionId)
        {
            var siteIds = await GetAllSiteIdsFromRegionIdAsync(regionId);
            return await _siteRepository.GetAll().Where(s => siteIds.Contains(s.Id)).ToListAsync();
        }

        /// <summary>
        /// The ids of the sites of the devices assigned to the region.
        /// </summary>
        private async Task<List<int>> GetAllSiteIdsFromRegionIdAsync(int regionId)
        {
            var deviceIds = _regionMapRepository.GetAll()
                .Where(m => m.MapType == RegionMapType.Device && m.RegionId == regionId)
                .Select(m => m.PrimaryId);

            return await _deviceRepository.GetAll()
                .Where(d => deviceIds.Contains(d.Id) && d.SiteId != null)
                .Select(d => d.SiteId.Value)
                .Distinct()
                .ToListAsync();
        }
    }
}
