/*
 * Manages sites and the controllers assigned to them. It covers filtered, sorted and paged site
 * lists with selection flags, create, edit and delete with audit logging, Excel export, and moving
 * controller devices between sites. Bulk work (batch delete, assign, unassign) runs in two phases.
 * The request records the chosen IDs through PrepareSelectedList and subscribes to the current
 * unit of work's Completed event. That handler starts a background task with its own database
 * context, which applies the changes and clears the user's Deletion rows in UmsCustomMap. _siteId,
 * _assign, _selectedList and _userId carry state from the request into that task, so they must be
 * set before the unit of work completes.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using quadavan.Dto;
using Abp.Linq.Extensions;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.EntityFrameworkCore;
using Abp.Domain.Entities;
using quadavan.Services;

namespace quadavan.Entities
{
    public partial class WmsSitesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsSitesAppService
	{
		private readonly IRepository<Site> _siteRepository;
		private readonly ISitesExcelExporter _sitesExcelExporter;
        /// <summary>
        /// One helper per service instance, shared by Update, Delete and the assign/unassign
        /// background task. Each use calls InitSiteAudit, optionally adds change entries, then
        /// calls SendAuditLog.
        /// </summary>
        private SiteAuditHelper _siteAuditHelper;
        /// <summary>
        /// Written by AssignSelectedItems and UnassignSelectedItems, then read by
        /// UpdateControllersAndChildrenSiteInfoBackground after the unit of work has completed.
        /// </summary>
        private int _siteId;
        private bool _assign;

        public WmsSitesAppService(
			IListAppService listAppService,
            IUnitOfWorkManager unitOfWorkManager,
			IRepository<Site> siteRepository,
			ISitesExcelExporter sitesExcelExporter,
            IRepository<Device> deviceRepository,
            IRepository<CustomMap> customMapRepository,
            ServicePermissionManager servicePermissionManager) : base(listAppService, customMapRepository)
        {
            _siteRepository = siteRepository;
			_sitesExcelExporter = sitesExcelExporter;
            _deviceRepository = deviceRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _siteAuditHelper = new SiteAuditHelper();
            _servicePermissionManager = servicePermissionManager;
        }

        /// <summary>
        /// Builds the unsorted, unpaged site projection that GetAll, GetAllQueryCount and
        /// GetAllQuery share. Selected is true for every row only when no filter is given and the
        /// stored Site selection is all-selected. For example, filter "north" makes every row false
        /// even under select-all.
        /// </summary>
        private async Task<IQueryable<GetSiteForViewDto>> GetAllSitesQuery(GetAllWmsCommonsInput input)
        {
            var allSelected = string.IsNullOrWhiteSpace(input.Filter) && (await _listAppService.GetSelection(DeviceType.Site)).AllSelected;

            // The leading false is neutral, so a row matches when its Name, Location or Contact
            // contains the filter text.
            var filteredSite = _siteRepository.GetAll()
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => false || e.Name.Contains(input.Filter) || e.Location.Contains(input.Filter) || e.Contact.Contains(input.Filter));

            var sites = from o in filteredSite
                        select new GetSiteForViewDto()
                        {
                            Name = o.Name,
                            Location = o.Location,
                            Contact = o.Contact,
                            Id = o.Id,
                            AuthorizedByOrganization = o.AuthorizedByOrganization,
                            AuthorizedByName = o.AuthorizedByName,
                            AuthorizedByTitle = o.AuthorizedByTitle,
                            AuthorizedBySignature = o.AuthorizedBySignature != null,
                            AuthorizedByDate = o.AuthorizedByDate,
                            ReceivedByOrganization = o.ReceivedByOrganization,
                            ReceivedByName = o.ReceivedByName,
                            ReceivedByTitle = o.ReceivedByTitle,
                            ReceivedBySignature = o.ReceivedBySignature != null,
                            ReceivedByDate = o.ReceivedByDate,

                            Selected = allSelected
                        };

            // Dynamic LINQ sort string. Only a null Sorting falls back to "name asc" here; an
            // empty string does not.
            var orderedSites = sites.OrderBy(input.Sorting ?? "name asc");

            return orderedSites;
        }

		public async Task<PagedResultDto<GetSiteForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {

            var filteredSites = await GetAllSitesQuery(input);

            // Re-sorts with the fallback also applied to an empty Sorting, then applies the
            // input's skip and take.
            var pagedAndFilteredSites = filteredSites
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting)
                .PageBy(input);

            // Counted on the unpaged query, so the total covers all filtered sites, not just this
            // page.
            var totalCount = await filteredSites.CountAsync();
            List<GetSiteForViewDto> result = await pagedAndFilteredSites.ToListAsync();
            foreach (var item in result)
            {
                // Only controllers placed directly on the site are listed. This is one extra
                // database query per site on the page.
                item.AssignedDeviceIds = await _deviceRepository.GetAll().Where(dev => dev.Type == DeviceType.Controller && dev.SiteId == item.Id).Select(dev=> dev.Id).ToListAsync();
            }
            return new PagedResultDto<GetSiteForViewDto>(totalCount,result);
        }

        public async Task DeleteSelectedItems()
        {
            // The handler runs only after the current unit of work completes, so the selection
            // that PrepareSelectedList stores is saved before the background delete reads it.
            _unitOfWorkManager.Current.Completed += async (sender,args) => await Task.Factory.StartNew(ProcessBatchDeleteBackgound,CancellationToken.None);
            await PrepareSelectedList(DeviceType.Site); 
        }
        protected override async Task SetSelectedItemsInprogress()
        {
            // When GetDeleteQueryReadOnlyTemplate returns true for the current selection and user,
            // the request fails with code 8 before the base marks any item as in progress.
            if(GetDeleteQueryReadOnlyTemplate(_allSelected, _userId, _customMapRepository, _siteRepository))
            {
                throw new UserFriendlyException(8, L("CannotDeleteSystemDefaultRecord"));
            }
            await base.SetSelectedItemsInprogress();

        }
        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // Passes whether a filter is active, so the base can treat a filtered select-all
            // differently from a select-all over every site.
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }
        protected override async Task PrepareAllSelectedList(DeviceType devType)
        {
            // Selection is limited to the first 5000 IDs.
            var list = await base.GetSelectedItemsQuery(_siteRepository).Take(5000).ToListAsync();
            _selectedList = list;
        }
        /// <summary>
        /// Runs outside the request on a fresh context. It reads the IDs in this user's Deletion
        /// map and handles each existing site in turn: its devices move to the read-only default
        /// site, the site is removed, and a delete audit is sent. Progress is saved in blocks of
        /// ten. For example, 23 IDs save after the 10th and 20th, and the final statement clears
        /// the last 3.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
		{
			using (var db = quadavanServiceDbContext.CreateDbContext())
			{
                List<int> deleteList = await db.CustomMaps.Where(x => x.MapType == CustomMapType.Deletion && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                var mapList = new List<int>();
                var defaultSite = await db.Sites.FirstOrDefaultAsync(x => x.ReadOnly == true);
                foreach (var id in deleteList)
                {
                    var site = await db.Sites.FirstOrDefaultAsync(x => x.Id == id);
                    // With no read-only default site, no site is deleted, but its ID is still
                    // counted and cleared from the map.
                    if (site != null && defaultSite != null)
                    {
                        // Raw SQL runs at once, independent of SaveChangesAsync, so device moves
                        // are written even before the site removal is saved.
                        await db.Database.ExecuteSqlInterpolatedAsync($"update UmsDevice set SiteId = {defaultSite.Id} where SiteId = {id}");

                        db.Sites.Remove(site);
                        // A new helper per site keeps audit entries from piling up across sites.
                        var auditingHelper = new SiteAuditHelper();
                        auditingHelper.InitSiteAudit(null, site, _userId, DbActionType.Deleted);
                        await auditingHelper.SendAuditLog();
                    }
                    mapList.Add(id);
                    // Every tenth ID clears those in-progress entries and saves the pending site
                    // removals together.
                    if(mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }
				}
                // Removes every remaining Deletion row for this user, including a final block
                // smaller than ten.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.Deletion}");
                await db.SaveChangesAsync();
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_Sites)]
        public async Task<CreateOrEditSiteDto> GetSiteForEdit(EntityDto input)
        {
            var site = await _siteRepository.FirstOrDefaultAsync(input.Id);

            var siteEditDto = ObjectMapper.Map<CreateOrEditSiteDto>(site);
          
            return siteEditDto;
        }

		/// <summary>
		/// A null or non-positive Id creates, anything else updates. Create writes the new key back
		/// into input.Id, so input.Id.Value holds a key on both paths.
		/// </summary>
		public async Task<int> CreateOrEdit(CreateOrEditSiteDto input)
		{
            if (input.Id.GetValueOrDefault() > 0)
			{
				await Update(input);
            }
			else
			{
				await Create(input);
			}
            return input.Id.Value;
		}

		[AbpAuthorize(AppPermissions.Pages_Administration_Sites_Create)]
		protected virtual async Task Create(CreateOrEditSiteDto input)
		{
			var site = ObjectMapper.Map<Site>(input);
            // The tenant is copied only when the session has one; otherwise whatever the mapper
            // set is kept.
            if (AbpSession.TenantId != null)
            {
                site.TenantId = AbpSession.TenantId;
            }
			
			// The insert must yield the key before the Added event is raised with it.
			var result = await _siteRepository.InsertAndGetIdAsync(site);
            input.Id = result;
            await RaiseDbActionEventAsync(DeviceType.Site, DbActionType.Added, input.Id.Value, input.Name);
        }

		[AbpAuthorize(AppPermissions.Pages_Administration_Sites_Edit)]
		protected virtual async Task Update(CreateOrEditSiteDto input)
		{
			// Order matters: the audit is initialised and the change log is built while site still
			// holds its old values. After ObjectMapper.Map overwrites the tracked entity, no
			// differences would remain to log. There is no explicit update call; the tracked
			// entity is changed in place.
			var site = await _siteRepository.FirstOrDefaultAsync(input.Id.Value);
            _siteAuditHelper.InitSiteAudit(input, site, (int)AbpSession.UserId!, DbActionType.Modified);
            _siteAuditHelper.AddSiteChangesLog(input, site);
            ObjectMapper.Map(input, site);
            await _siteAuditHelper.SendAuditLog();

        }
        /// <summary>
        /// Moves every direct child of the controller (ParentId equal to its Id) to the
        /// controller's current SiteId, clearing each child's device cache first. Only one level of
        /// children is handled.
        /// </summary>
        private async Task UpdateSiteForChildren(Device controller, string siteName)
        {
            var childList = await _deviceRepository.GetAll().Where(x => x.ParentId == controller.Id).ToListAsync();
            foreach (var child in childList)
            {
                if (siteName != null)
                {
                    var childInDb = await _deviceRepository.FirstOrDefaultAsync(child.Id);
                    if (child.SiteId.HasValue)
                    {
                        var oldSite = await _siteRepository.FirstOrDefaultAsync(child.SiteId.Value);
                        var oldName = oldSite != null ? oldSite.Name : null;
                    }
                }

                // Clear device cache before changing site
                if (child.DeviceUid != null)
                {
                    await EventServiceClient.ClearDeviceCacheAsync(child.DeviceUid);
                }

                child.SiteId = controller.SiteId;
            }
        }
        /// <summary>
        /// Same as UpdateSiteForChildren but on the caller's context. The new SiteId values are
        /// saved by the caller's next SaveChangesAsync.
        /// </summary>
        private async Task UpdateSiteForChildrenBackground(Device controller, string siteName, quadavanDbContext db)
        {
            var childList = await db.Devices.Where(x => x.ParentId == controller.Id).ToListAsync();
            foreach (var child in childList)
            {
                if (siteName != null)
                {
                    var childInDb = await db.Devices.FirstOrDefaultAsync(x => x.Id == child.Id);
                    if (child.SiteId != null)
                    {
                        var oldSite = await db.Sites.FirstOrDefaultAsync(x => x.Id == child.SiteId);
                        var oldName = oldSite != null ? oldSite.Name : null;
                    }
                }

                // Clear device cache before changing site
                if (child.DeviceUid != null)
                {
                    await EventServiceClient.ClearDeviceCacheAsync(child.DeviceUid);
                }

                child.SiteId = controller.SiteId;
            }
        }
        [AbpAuthorize(AppPermissions.Pages_Administration_Sites_Delete)]
        public async Task Delete(EntityDto input)

        {
            // Read first so that the name, ReadOnly flag and audit data are still available.
            var site = await _siteRepository.FirstOrDefaultAsync(input.Id);

            await _siteRepository.DeleteAsync(input.Id);

            if (site != null)
            {
                var siteName = site.Name;
                // The system default site raises code 8.
                if (site.ReadOnly)
                throw new UserFriendlyException(8, L("CannotDeleteSystemDefaultRecord"));

                // Every device on the deleted site, of any type, moves to the read-only default
                // site. If none exists, devices keep the old SiteId.
                var defaultSite = await _siteRepository.FirstOrDefaultAsync(x => x.ReadOnly == true);
                if (defaultSite != null)
                {
                    var devices = await _deviceRepository.GetAll().Where(x => x.SiteId == input.Id).ToListAsync();
                    devices.ForEach((device) => device.SiteId = defaultSite!.Id);
                }

                _siteAuditHelper.InitSiteAudit(null, site, (int)AbpSession.UserId!, DbActionType.Deleted);
                await _siteAuditHelper.SendAuditLog();
            }
		}

		public async Task<FileDto> GetSitesToExcel(GetAllCommonsForExcelInput input)
		{

			// Uses the same filter as the list, but with no sort, no paging and only four columns.
			var filteredSites = _siteRepository.GetAll()
						.WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => false || e.Name.Contains(input.Filter) || e.Location.Contains(input.Filter) || e.Contact.Contains(input.Filter));

			var query = (from o in filteredSites
                         select new GetSiteForViewDto()
                         {
                             Name = o.Name,
                             Location = o.Location,
                             Contact = o.Contact,
                             Id = o.Id
                         });


            var sitesListDtos = await query.ToListAsync();

            return await _sitesExcelExporter.ExportToFile(sitesListDtos);
        }

        [HttpPost]
        public async Task InitialiseList(InitListDto initListDto)
        {
            if (initListDto.DeviceType == DeviceType.Controller)
            {
                await _listAppService.ClearSelection(initListDto.DeviceType);
                await _unitOfWorkManager.Current.SaveChangesAsync();
                var list = await _deviceRepository.GetAll().Where(dev => dev.Type == DeviceType.Controller && dev.SiteId == initListDto.RecordId).Select(dev => new ListItem { Id = dev.Id, Checked = true }).ToListAsync();
                var sel = new ListSelectionDto { ListItems = list };
                await _listAppService.UpdateSelection(sel);
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        protected override async Task<int> GetAllQueryCount<T>(T filterParam) 
        {
            // filterParam is ignored: this always counts all sites with no filter.
            return await (await GetAllSitesQuery(new GetAllWmsCommonsInput())).CountAsync();
        }
        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            // Returns up to the first 5000 site IDs in the requested sort order, for select-all.
            var input = filterParam as GetAllWmsCommonsInput;
            var filteredSites = (await GetAllSitesQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return (await filteredSites.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }
        protected override async Task<PagedResultDto<DeviceDto>> GetAssignedList(ListCommonInput input)
        {
            // Paging and response shaping are left to ProcessResponseAsync in the base class.
            var query = await GetAllControllersAssignedQuery(input);
            return await ProcessResponseAsync(input, query);

        }
        /// <summary>
        /// Left-joins each controller to its smart-switch and irrigation-board children.
        /// ControllerNumber is the count of On relays plus On valves. For example, a switch with 3
        /// On relays and a board with 2 On valves give 5; a controller with neither gives 0.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetAllControllersAssignedQuery(ListCommonInput input)
        {
            var filteredDevices = GetDevicesAssignedQuery(_deviceRepository, input, DeviceType.Controller);
            var query = (from dev in filteredDevices
                         join ss in _deviceRepository.GetAll().Where(dev => dev.Type == DeviceType.SmartSwitch) on dev.Id equals ss.ParentId into ssgj
                         from ssj in ssgj.DefaultIfEmpty()
                         let trueRelayCount = ssj == null ? 0 : ssj.DeviceRelays.Count(dr => dr.RelayType == RelayType.On)
                         join ibj in _deviceRepository.GetAll().Where(dev => dev.Type == DeviceType.IrrigationBoard) on dev.Id equals ibj.ParentId into ibgj
                         from ibj in ibgj.DefaultIfEmpty()
                         let trueValveCount = ibj == null ? 0 : ibj.IrrigationValveMaps.Count(dr => dr.OutputType == RelayType.On)
                         select new DeviceDto
                         {
                             Id = dev.Id,
                             Name = dev.Name,
                             ControllerNumber = trueRelayCount + trueValveCount,
                             SiteId = dev.SiteId,
                             CreationTime = dev.CreationTime
                         });

            return query;
        }

        protected override async Task<PagedResultDto<DeviceDto>> GetUnassignedList(ListCommonInput input)
        {
            var query = await GetAllControllersUnassignedQueryAsync(input);
            return await ProcessResponseAsync(input, query);
        }
        private async Task<IQueryable<DeviceDto>> GetAllControllersUnassignedQueryAsync(ListCommonInput input)
        {
            // Unassigned means the same controller query limited to SiteId null.
            var query = (await GetAllControllersAssignedQuery(input)).Where(x => x.SiteId == null);

            return query;

        }

        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
 
            // Hands the base helper both the ID loader and the query builder, so selection and
            // counting use the same filtered query.
            return await SelectAllAssignedHelper(input,GetAllAssignedItemsQuery<ListCommonInput>, GetAllControllersAssignedQuery);
        }

        private async Task<IList<int>> GetAllAssignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredDevices = (await GetAllControllersAssignedQuery(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return (await filteredDevices.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }

        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            // When SelectedAll is set, the returned count is the unfiltered unassigned total minus
            // result.Count. For example, 40 minus 5 gives 35.
            var result = await UpdateSelectAll(input, GetAllUnassignedItemsQuery<ListCommonInput>, true);
            if (result.SelectedAll)
            {
                var allDevices = await GetAllControllersUnassignedQueryAsync(new ListCommonInput());
                result.Count = await allDevices.CountAsync() - result.Count;
            }
            return result.Count;
        }
        private async Task<IList<int>> GetAllUnassignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            // Up to 5000 unassigned controller IDs in sort order, mirroring
            // GetAllAssignedItemsQuery.
            var filteredDevices = (await GetAllControllersUnassignedQueryAsync(input)).OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting);
            return (await filteredDevices.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();

        }
        protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> _) 
        {
            // The repository argument is ignored; the selection is always read from controller
            // devices.
            return GetSelectedItemsQuery(_deviceRepository, DeviceType.Controller);
        }
        protected override async Task<bool> AssignSelectedItems(int siteId, DeviceType _)
        {

            // Returns true before any device changes. The actual move happens in the background
            // handler once the unit of work completes, using _siteId and _assign stored below.
            _unitOfWorkManager.Current.Completed += async (sender, args) => await Task.Factory.StartNew(UpdateControllersAndChildrenSiteInfoBackground,CancellationToken.None);
            _siteId = siteId;
            _assign = true;
            await PrepareSelectedList(DeviceType.Controller);
            return true;

        }
        protected override async Task<bool> UnassignSelectedItems(int siteId, DeviceType _)
        {

            // Same flow as AssignSelectedItems, but _assign false sends the selected controllers
            // to the default site.
            _unitOfWorkManager.Current.Completed += async (sender, args) => await Task.Factory.StartNew(UpdateControllersAndChildrenSiteInfoBackground,CancellationToken.None);
            _siteId = siteId;
            _assign = false;
            await PrepareSelectedList(DeviceType.Controller);
            return true;

        }
        /// <summary>
        /// Loads the target site and does nothing if it is missing. It works on the selected
        /// devices plus every controller already on the site. Selected devices under unassign go to
        /// the default site; all others get _siteId. For example, with site 7 and default 1,
        /// unassigning controller 12 moves it to 1, while unselected controller 15 on site 7 stays
        /// there.
        /// </summary>
        private async Task UpdateControllersAndChildrenSiteInfoBackground()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var site = await db.Sites.FirstOrDefaultAsync(x => x.Id == _siteId);
                if (site != null)
                {
                    var siteEditDto = ObjectMapper.Map<CreateOrEditSiteDto>(site);
                    _siteAuditHelper.InitSiteAudit(siteEditDto, site, _userId, DbActionType.Modified);

                    var filteredDevices = db.Devices.Where(x => _selectedList.Contains(x.Id) || (x.SiteId == _siteId && x.Type == DeviceType.Controller));

                    // With no read-only site, FirstOrDefaultAsync yields 0, so code 10 is thrown
                    // before any device changes.
                    var defaultSiteId = await db.Sites.Where(s => s.ReadOnly).Select(s => s.Id).FirstOrDefaultAsync();
                    if (defaultSiteId <= 0)
                        throw new UserFriendlyException(10, L("InvalidParameter"));

                    var deviceList = await filteredDevices.ToListAsync();
                    foreach (var device in deviceList)
                    {
                        if (device.DeviceUid != null)
                        {
                            // Each device's cache is cleared before its site changes.
                            await EventServiceClient.ClearDeviceCacheAsync(device.DeviceUid);
                        }

                        var oldDeviceSiteId = device.SiteId;
                        var updatedSiteId = _siteId;

                        // If Device is in selection list and we are using "Unassign", device.SiteId is set
                        // default site.
                        if (_selectedList.Contains(device.Id) && !_assign)
                            updatedSiteId = defaultSiteId;

                        // Devices with no previous site get no change log entry.
                        if (oldDeviceSiteId != null)
                        {
                            var oldDeviceSite = await db.Sites.FirstOrDefaultAsync(x => x.Id == oldDeviceSiteId!.Value);
                            var oldDeviceSiteName = oldDeviceSite == null ? "" : oldDeviceSite.Name;
                            var updatedDeviceSiteName = site.Name;
                            // A second name lookup is needed only when the target is not this
                            // site, which happens on unassign to the default site.
                            if (site.Id != updatedSiteId)
                                updatedDeviceSiteName = (await db.Sites.FirstOrDefaultAsync(x => x.Id == updatedSiteId)).Name;
                            _siteAuditHelper.AddDeviceSiteIdChangedLog(device.Name, oldDeviceSiteName, updatedDeviceSiteName);
                        }

                        device.SiteId = updatedSiteId;
                        // Children follow the controller's new SiteId and are saved by the same
                        // SaveChangesAsync.
                        await UpdateSiteForChildrenBackground(device, site.Name, db);

                        // Each device's Deletion map row is removed and saved as it is processed.
                        await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.Deletion} and ItemId = {device.Id}");
                        await db.SaveChangesAsync();
                    }
                    // Clears any Deletion rows for this user that no device matched.
                    await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.Deletion}");
                    await db.SaveChangesAsync();

                    // One audit log is sent for the whole batch, after all devices are processed.
                    await _siteAuditHelper.SendAuditLog();
                }
            }
        }
    }
}
