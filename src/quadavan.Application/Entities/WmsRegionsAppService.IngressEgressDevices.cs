using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Timing;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        private async Task UnassignedDevicesBackground()
        {
            var selectedIds = _selectedList;

            await AddOrRemoveMapToRegionDevices();

            return;
        }

#if false // another form of PrepareIngreeEgressDevicesQuery in quadavanOperationListAppServiceBase.cs (the copy built, which its callers here use), written for storage devices with ingress/egress region ids and a comma-string device type, which nothing has
        private async Task<IQueryable<Device>> PrepareIngreeEgressDevicesQuery(ListCommonInput input)
        {
            var currentPermission = CurrentPermission;

            var siteIds = await GetUserSites();

            // Comma-separated type values; empty entries are skipped, so "3,,5" yields two types.
            var devTypeFiltersList = (IList<DeviceType>)(from item in input.DeviceType.Split(",") where !item.IsNullOrEmpty() select (DeviceType.FromValue(Convert.ToInt32(item)))).ToList<DeviceType>();

            // An empty value means no bypass filter. Otherwise only storage devices whose
            // IsBypassed equals the parsed bool are kept.
            bool? filterTrueFalse = string.IsNullOrEmpty(input.mCustomStr1) ? null : Convert.ToBoolean(input.mCustomStr1);

            var query = _devices.GetAll().Where(e=>e.RegionId ==0).WhereIf(!input.Filter.IsNullOrEmpty(), x =>
                                     x.Id.ToString() == input.Filter ||
                                     x.Name.Contains(input.Filter) ||
                                     x.Code.Contains(input.Filter));

            // The device-type and bypass filters apply only to storage devices, not to the first
            // source.
            var query1 = _storageDevices.GetAll().Where(e => (e.IngressRegionId == 0) || (e.EgressRegionId== 0))
                                            .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Id.ToString() == input.Filter ||
                                            x.Name.ToLowerInvariant().Contains(input.Filter.ToLowerInvariant()) ||
                                            x.Code.ToLowerInvariant().Contains(input.Filter.ToLowerInvariant()))
                                            .Where(x => devTypeFiltersList.Contains(x.DeviceType))
                                            .WhereIf(filterTrueFalse != null, x => x.IsBypassed == filterTrueFalse);


            // Concat keeps duplicates, unlike Union, so a device present in both sources appears
            // twice.
            query = query.Concat(query1);

            // The query is only composed here; nothing runs against the database until it is
            // enumerated.
            return await Task.FromResult(query);
        }
#endif

        private async Task<IQueryable<DeviceDto>> GetAllIngressEgressDevicesAssignedQuery(ListCommonInput input)
        {
            var userId = AbpSession.UserId;
            _regionId = input.RegionId ?? input.Id;
            _matchedIngressEgressDeviceTypesByTextFilter = _matchedIngressEgressDeviceTypes.Where(t => !input.Filter.IsNullOrWhiteSpace() && t.ToString().ToLower().Contains(input.Filter.Trim().ToLower())).ToList();

            var query = await PrepareIngreeEgressDevicesQuery(input);

            var devTypeFiltersList = (IList<DeviceType>)(from item in ((int)input.DeviceType).ToString().Split(",") where !item.IsNullOrEmpty() select ((DeviceType)Convert.ToInt32(item))).ToList<DeviceType>();

            bool? filterTrueFalse = string.IsNullOrEmpty(input.mCustomStr1) ? null : Convert.ToBoolean(input.mCustomStr1);

            var filteredQuery = query.WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Id.ToString() == input.Filter ||
                                                 x.Name.ToLower().Contains(input.Filter.ToLower()) ||
                                                 x.IPAddress.ToLower().Contains(input.Filter.ToLower()));

            // Only devices with an ingress (egress) region map to _regionId count as assigned.
            var assignedQuery = from x in filteredQuery

                         join regionItem in _regionMapRepository.GetAll().Where(e=>e.RegionId ==_regionId && e.MapType == (input.DeviceType == DeviceType.Egress ? RegionMapType.Egress : RegionMapType.Ingress)) on x.Id equals regionItem.PrimaryId
                         select new DeviceDto { Id = x.Id, ParentId = x.ParentId, Type = x.Type, Name = x.Name, Address = x.Address, DeviceUid = x.DeviceUid, RegionId = x.RegionId, SiteId = x.SiteId, SiteName = x.Site.Name, RegionName = x.Region.Name };



            // The three conditions are OR-ed, so a device passes if it has no site, matches the
            // associated site, or has a listed type.
            assignedQuery = assignedQuery
                         .Where(x => x.SiteId == null || AccessibleSiteIds.Contains(x.SiteId)  ||
                                devTypeFiltersList.Contains(x.Type));


            return assignedQuery;
        }

        private async Task<IQueryable<DeviceDto>> GetAllIngressEgressDevicesUnassignedQuery(ListCommonInput input)
        {
            var userId = AbpSession.UserId;
            _regionId = input.RegionId ?? input.Id;
            _matchedIngressEgressDeviceTypesByTextFilter = _matchedIngressEgressDeviceTypes.Where(t => !input.Filter.IsNullOrWhiteSpace() && t.ToString().ToLower().Contains(input.Filter.Trim().ToLower())).ToList();

            var query = await PrepareIngreeEgressDevicesQuery(input);
            
            var devTypeFiltersList = (IList<DeviceType>)(from item in ((int)input.DeviceType).ToString().Split(",") where !item.IsNullOrEmpty() select ((DeviceType)Convert.ToInt32(item))).ToList<DeviceType>();
            
            bool? filterTrueFalse = string.IsNullOrEmpty(input.mCustomStr1) ? null : Convert.ToBoolean(input.mCustomStr1);

            // Controllers are never offered for assignment.
            var filteredQuery = query.Where(e=> e.Type != DeviceType.Controller).WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Id.ToString() == input.Filter ||
                                                 x.Name.ToLower().Contains(input.Filter.ToLower()) ||
                                                 x.IPAddress.ToLower().Contains(input.Filter.ToLower()));

            // Left anti-join: casting to int? makes a missing region item come back as null rather
            // than 0, so only devices with no item in _regionId pass.
            var unassignedQuery = from x in filteredQuery
                         from y in _regionMapRepository.GetAll().Where(e => e.PrimaryId == x.Id && e.RegionId == _regionId && e.MapType == (input.DeviceType == DeviceType.Egress ? RegionMapType.Egress : RegionMapType.Ingress)).Select(e => (int?)e.PrimaryId).DefaultIfEmpty()
                         where y == null
                         select new DeviceDto { Id = x.Id, ParentId = x.ParentId, Type = x.Type, Name = x.Name, Address = x.Address, DeviceUid = x.DeviceUid, RegionId = x.RegionId, SiteId = x.SiteId, SiteName = x.Site.Name, RegionName = x.Region.Name };



            unassignedQuery = unassignedQuery
                         .Where(x => x.SiteId == null || AccessibleSiteIds.Contains(x.SiteId)  ||
                                devTypeFiltersList.Contains(x.Type));


            return unassignedQuery;
        }

        private async Task<IList<int>> GetAllIngressEgressDevicesAssignedItemsQuery<T>(T param)
        {
            // Callers pass a ListCommonInput.
            var input = param as ListCommonInput;
            // Sorting is a dynamic LINQ string; "name asc" is used when none is given.
            var q = (await GetAllIngressEgressDevicesAssignedQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            // Only the first page is read, so at most 5000 ids are returned and rows past that are
            // dropped.
            var pagedQ = q.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            return (await pagedQ.ToListAsync()).Select(x => x.Id).ToList();
        }


        private async Task<IList<int>> GetAllIngressEgressDevicesUnassignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var q = (await GetAllIngressEgressDevicesUnassignedQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            var pagedQ = q.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });

            return (await pagedQ.ToListAsync()).Select(x => x.Id).ToList();
        }

        private async Task AssignedIngressDevicesBackground()
        {
            await AssignedRegionDevicesBackground(RegionMapType.Ingress);
        }

        private async Task AssignedEgressDevicesBackground()
        {
            await AssignedRegionDevicesBackground(RegionMapType.Egress);
        }




        private async Task<bool> UnassignIngressSelectedItems(int recordId)
        {
            // unified: creat a background thread from it
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignedIngressDevicesBackground);
            };

            _regionId = recordId; 

            await PrepareSelectedList(DeviceType.Ingress);

            return true;
        }

        private async Task<bool> UnassignEgressSelectedItems(int recordId)
        {
            // unified: creat a background thread from it
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(UnassignedEgressDevicesBackground);
            };

            _regionId = recordId;

            await PrepareSelectedList(DeviceType.Egress);


            return true;
        }

        private async Task UnassignedIngressDevicesBackground()
        {
            // One overload serves both sides. The map type passed decides which region id is
            // cleared and which maps are matched.
            await UnassignedEgressDevicesBackground(RegionMapType.Ingress);
        }

        private async Task UnassignedEgressDevicesBackground()
        {
            await UnassignedEgressDevicesBackground(RegionMapType.Egress);
        }



        /// <summary>
        /// Selected removes the maps of the cached selected ids. SelectAll does the same and then
        /// empties the selection cache. Any other scope does nothing.
        /// </summary>
        private async Task UnassignedEgressDevicesBackground(RegionMapType regionMapType)
        {
            using var db = quadavan.Services.quadavanServiceDbContext.CreateDbContext();
            var selectedIds = _selectedList;


            if (!_allSelected)
            {
                
                // Matches on region, map type and selected device together, so maps of the other
                // side or other regions stay.
                var regionMaps = db.RegionMaps.Where(e => e.RegionId == _regionId && e.MapType == regionMapType && selectedIds.Contains(e.PrimaryId));
                var regionMapsToRemove = await regionMaps.ToListAsync();

                foreach (var dev in regionMapsToRemove)
                {
                    db.RegionMaps.Remove(dev);

                    await db.SaveChangesAsync();
                }

                return;
            }


            if(_allSelected)
            {
                var selectedObjects = _selectedList;


                // With nothing selected, no map is deleted.
                if (selectedIds.Count == 0) return;

                var regionMaps = db.RegionMaps.Where(e => e.RegionId == _regionId && e.MapType == regionMapType && selectedIds.Contains(e.PrimaryId));
                var regionMapsToRemove = await regionMaps.ToListAsync();

                foreach (var dev in regionMapsToRemove)
                {

                    db.RegionMaps.Remove(dev);

                    await db.SaveChangesAsync();
                }

                //empty the cache after consuming the data
                await ClearInProgessList(db);
                
                return;
            }

        }
       
    }
}
