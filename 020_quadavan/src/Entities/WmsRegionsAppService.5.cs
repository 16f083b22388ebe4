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
            var selectedIds = _dataSelectedManager.GetSelectedIdsFromCache<int>();

            var regionMaps = await _regionmaps.GetAllListAsync();

            return;
        }

        private async Task<IQueryable<Device>> PrepareIngreeEgressDevicesQuery(ListCommonInput input)
        {
            var currentPermission = CurrentPermission;

            var siteIds = await GetUserSites();

            // Comma-separated type values; empty entries are skipped, so "3,,5" yields two types.
            var devTypeFiltersList = (IList<DeviceType>)(from item in input.DeviceType.Split(",") where !item.IsNullOrEmpty() select (DeviceType.FromValue(Convert.ToInt32(item)))).ToList<DeviceType>();

            // An empty value means no bypass filter. Otherwise only storage devices whose
            // IsBypassed equals the parsed bool are kept.
            bool? filterTrueFalse = string.IsNullOrEmpty(input.mCustomStr1) ? null : Convert.ToBoolean(input.mCustomStr1);

            var query = _devices.GetAll().Where(e=>e.RegionId ==0).Where(x =>
                                     x.Id == Convert.ToInt32(input.Filter) ||
                                     x.Name.Contains(input.Filter) ||
                                     x.Code.Contains(input.Filter));

            // The device-type and bypass filters apply only to storage devices, not to the first
            // source.
            var query1 = _storageDevices.GetAll().Where(e => (e.IngressRegionId == 0) || (e.EgressRegionId== 0))
                                            .Where(x => x.Id == Convert.ToInt32(input.Filter) ||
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

        private async Task<IQueryable<DeviceDto>> GetAllIngressEgressDevicesAssignedQuery(ListCommonInput input)
        {
            var userId = AbpSession.UserId;

            var query = await PrepareIngreeEgressDevicesQuery(input);

            var devTypeFiltersList = (IList<DeviceType>)(from item in input.DeviceType.Split(",") where !item.IsNullOrEmpty() select (DeviceType.FromValue(Convert.ToInt32(item)))).ToList<DeviceType>();

            bool? filterTrueFalse = string.IsNullOrEmpty(input.mCustomStr1) ? null : Convert.ToBoolean(input.mCustomStr1);

            var currentPermission = CurrentPermission;

            var query3 = query.Where(x => x.Id == Convert.ToInt32(input.Filter) ||
                                                 x.Name.ToLowerInvariant().Contains(input.Filter.ToLowerInvariant()) ||
                                                 x.Code.ToLowerInvariant().Contains(input.Filter.ToLowerInvariant()));

            // Only devices with a region item in _regionId that belongs to the current user count
            // as assigned.
            var query4 = from x in query3

                         join regionItem in _regionitems.GetAll().Where(e=>e.RegionId ==_regionId) on x.Id equals regionItem.DeviceId
                         where regionItem.UserId == userId
                         select ExtractDevice(x);



            // The three conditions are OR-ed, so a device passes if it has no site, matches the
            // associated site, or has a listed type.
            query4 = query4
                         .Where(x => x.Site == null || x.Site == (Site) input.AssociatedSites  ||
                                devTypeFiltersList.Contains(x.DeviceType));


            return query4;
        }

        private async Task<IQueryable<DeviceDto>> GetAllIngressEgressDevicesUnassignedQuery(ListCommonInput input)
        {
            var userId = AbpSession.UserId;

            var query = await PrepareIngreeEgressDevicesQuery(input);

            var currentPermission = CurrentPermission;


            var siteIds = await GetUserSites();
            
            var devTypeFiltersList = (IList<DeviceType>)(from item in input.DeviceType.Split(",") where !item.IsNullOrEmpty() select (DeviceType.FromValue(Convert.ToInt32(item)))).ToList<DeviceType>();
            
            bool? filterTrueFalse = string.IsNullOrEmpty(input.mCustomStr1) ? null : Convert.ToBoolean(input.mCustomStr1);

            // Controllers and virtual devices are never offered for assignment. The cast is valid
            // because the prepared query is over Device.
            var query3 = query.Where(e=> !((Device)e).Controller && !((Device)e).Virtual).Where(x => x.Id == Convert.ToInt32(input.Filter) ||
                                                 x.Name.ToLowerInvariant().Contains(input.Filter.ToLowerInvariant()) ||
                                                 x.Code.ToLowerInvariant().Contains(input.Filter.ToLowerInvariant()));

            // Left anti-join: casting to int? makes a missing region item come back as null rather
            // than 0, so only devices with no item in _regionId pass.
            var query4 = from x in query3
                         from y in _regionitems.GetAll().Where(e => e.DeviceId == x.Id && e.RegionId == _regionId).Select(e => (int?)e.DeviceId).DefaultIfEmpty()
                         where y == null
                         select ExtractDevice(x);



            query4 = query4
                         .Where(x => x.Site == null || x.Site == (Site)input.AssociatedSites  ||
                                devTypeFiltersList.Contains(x.DeviceType));


            return query4;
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
            var selectedIds = _dataSelectedManager.GetSelectedIdsFromCache<int>();


            if (_unassignDeviceScope == AssignUnAssignScopeType.Selected)
            {
                
                // Matches on region, map type and selected device together, so maps of the other
                // side or other regions stay.
                var regionMaps = _regionmaps.GetAll().Where(e => e.RegionId == _regionId && e.RegionMapType == regionMapType && selectedIds.Contains(e.DeviceId));
                var regionMapsToRemove = await regionMaps.ToListAsync();

                foreach (var dev in regionMapsToRemove)
                {
                    // Only the side matching the map type is reset to 0. An egress unassign leaves
                    // IngressRegionId as it is.
                    _storageDevices.Update(dev.DeviceId, dev =>
                    {
                        if (regionMapType == RegionMapType.Egress)
                            dev.EgressRegionId = 0;
                        else
                            dev.IngressRegionId = 0;
                    });

                    // The device row is updated before its map is deleted and the region refresh
                    // is raised.
                    await _regionmaps.DeleteAsync(dev);

                    _refreshDeviceRegion(dev);
                }

                return;
            }


            if(_unassignDeviceScope == AssignUnAssignScopeType.SelectAll)
            {
                var input = _getAllInput;

                var query = GetAllIngressEgressDevicesUnassignedQuery(input);

                var selectedObjects = _dataSelectedManager.GetSelectedIdsFromCache<int>();


                // With nothing selected, no map is deleted.
                if (selectedIds.Count == 0) return;

                var regionMaps = _regionmaps.GetAll().Where(e => e.RegionId == _regionId && e.RegionMapType == regionMapType && selectedIds.Contains(e.DeviceId));
                var regionMapsToRemove = await regionMaps.ToListAsync();

                foreach (var dev in regionMapsToRemove)
                {
                    _storageDevices.Update(dev.DeviceId, dev =>
                    {
                        if (regionMapType == RegionMapType.Egress)
                            dev.EgressRegionId = 0;
                        else
                            dev.IngressRegionId = 0;
                    });

                    await _regionmaps.DeleteAsync(dev);

                    _refreshDeviceRegion(dev);
                }

                //empty the cache after consuming the data
                await ClearSelectionCacheAsync();
                
                return;
            }

        }
       
    }
}
