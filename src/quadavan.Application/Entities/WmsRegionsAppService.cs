using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Transactions;
using quadavan.DeviceControls;
using quadavan.Entities.Dtos;
using quadavan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using Abp.Domain.Entities;
using quadavan.Auditing;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Api;
using quadavan.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Authorization;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsRegionsAppService
    {
        private readonly ILogger<WmsRegionsAppService> _logger;
        private readonly IWmsDevicesAppService _devicesAppService;
        private readonly IDeviceControlAppService _deviceControlAppService;
        private readonly IRepository<Region> _regionRepository;
        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<Site> _siteRepository;
        private readonly IRepository<CardHolder> _cardHolderRepository;
        private readonly IRepository<AlarmResponse> _alarmResponseRepository;
        private readonly IRepository<UnifiedAccessGroup> _uagRepository;
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        private RegionAuditHelper _regionAuditHelper;


        private int _regionId;
        private List<DeviceType> _matchedTypes;
        private bool _assignSelectedItems = false;
#if false // repeat of _matchedIngressEgressDeviceTypes(ByTextFilter) in quadavanOperationListAppServiceBase.cs (the copy built)
        private List<DeviceType> _matchedIngressEgressDeviceTypes;
        private List<DeviceType> _matchedIngressEgressDeviceTypesByTextFilter;
#endif

        public WmsRegionsAppService(IListAppService listAppService, IWmsDevicesAppService devicesAppService,
            IDeviceControlAppService deviceControlAppService,
            IServicePermissionManager servicePermissionManager, IUnitOfWorkManager unitOfWorkManager, ILogger<WmsRegionsAppService> logger,
            IRepository<CustomMap> customMapRepository, IRepository<Device> deviceRepository, IRepository<Region> RegionRepository,
            IRepository<RegionMap> regionMapRepository, IRepository<DeviceStatus> deviceStatusRepository,
            IRepository<Site> siteRepository, IRepository<AlarmResponse> alarmResponseRepository,
            IRepository<CardHolder> repositoryCardHolder,
            IRepository<UnifiedAccessGroup> uagRepository,
            IRepository<ControllerAccessGroup> mellalioRepository) : base(listAppService, customMapRepository)
        {

            _deviceRepository = deviceRepository;
            _regionRepository = RegionRepository;
            _regionMapRepository = regionMapRepository;

            _servicePermissionManager = servicePermissionManager;

            _unitOfWorkManager = unitOfWorkManager;
            _logger = logger;
            _devicesAppService = devicesAppService;
            _deviceControlAppService = deviceControlAppService;
            _deviceRepository = deviceRepository;


            _deviceStatusRepository = deviceStatusRepository;
            _siteRepository = siteRepository;
            _alarmResponseRepository = alarmResponseRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _cardHolderRepository = repositoryCardHolder;
            _servicePermissionManager = servicePermissionManager;
            // One audit helper per service instance; it accumulates changes across the steps of a
            // single update.
            _regionAuditHelper = new RegionAuditHelper();
            _uagRepository = uagRepository;
            _mellalioRepository = mellalioRepository;
            _matchedIngressEgressDeviceTypes = new List<DeviceType>
            {
               DeviceType.Elevator, DeviceType.Escalators, DeviceType.SlidingGate,
               DeviceType.Turnstiles_BT, DeviceType.Turnstiles_HPM, DeviceType.Turnstiles_TTM,
               DeviceType.DryContact, DeviceType.ElevatorRTU_DryContact, DeviceType.WmsController_RtuEmulator
            };
        }

        private async Task<IQueryable<RegionDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            this.BlockInformationMenus = new List<string>() { nameof(AppPermissions.Pages_WmsRegions_BlockInformation_Events) };
            this.InputFilter = input;
            return await this.CreateQuery("Region_List_Query", dbSet => from q in dbSet select q);
        }

        public async Task<PagedResultDto<RegionDto>> GetAll(GetAllWmsCommonsInput input)
        {
           
            IQueryable<RegionDto> query = await GetAllQuery(input);
            // Sorting is a dynamic LINQ string; when empty, results are ordered by name ascending.
            // The total is counted on the unpaged query.
            var paged = query.OrderBy(input.Sorting.IsNullOrEmpty() ? $"name asc" : input.Sorting).PageBy(input);

            var resultData = new PagedResultDto<RegionDto>(
                query.Count(),
                paged.ToList());
            return resultData;
        }

        public Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            // Whether a filter text is present is passed on so select-all can tell filtered from
            // unfiltered selection.
            return UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            // The count uses a fresh default input, so any filter in param is ignored.
            return await (await GetAllQuery(new GetAllWmsCommonsInput())).CountAsync();
        }

        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetAllWmsCommonsInput;
            var query = (await GetAllQuery(input)).OrderBy(input.Sorting.IsNullOrEmpty() ? $"name asc" : input.Sorting);
            // At most 5000 ids are returned, always starting from the first row.
            return (await query.PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 }).ToListAsync()).Select(x => x.Id).ToList();
        }

        public async Task DeleteSelectedItems()
        {
            var selectedList = await GetUserSelectedList();
            // An empty selection means delete all, which goes ahead only when UpdateDeleteAll
            // confirms it; otherwise nothing is deleted.
            if (selectedList.Count == 0) //delete all, need to make double sure.
            {
                if (!await UpdateDeleteAll())
                {
                    return;
                }
                // Delete-all uses a fresh default input, so the caller's filter is ignored, the
                // ids come sorted by name ascending and at most 5000 are taken.
                selectedList = (await GetAllQuery<GetAllWmsCommonsInput>(new GetAllWmsCommonsInput())).ToList();
            }
            if (selectedList.Count > 0)
            {
                // The region held in _regionSetting.RegionId can never be deleted, and the check
                // throws before anything is queued.
                if (selectedList.Contains(CachedManager.Instance.GetSystemDefaultRegionId()))
                {
                    throw new UserFriendlyException((int)QuadaVanExceptionCodes.Region_NotAllowedToDeleted,
                     L("NotAllowedToDeleted"));
                }
                if (await AnySelectedRegionInUse(selectedList))
                {
                    throw new UserFriendlyException((int)QuadaVanExceptionCodes.Region_InUseCantNotDelete,
                       L("Region_InUse_Cant_Delete"));
                }
                
                await StartBatchDeleteAsync(selectedList);
            }
        }

        private async Task<bool> AnySelectedRegionInUse(List<int> selectedList)
        {
            using (var uow = _unitOfWorkManager.Begin(new UnitOfWorkOptions
            {
                IsTransactional = true,
                Scope = TransactionScopeOption.RequiresNew
            }))
            {
                if (selectedList.Count > 0)
                {
                    // Region rows stored as devices are excluded, so only real devices assigned to
                    // a selected region block the delete.
                    var query = _deviceRepository.GetAll().Where(x => x.RegionId != null && x.Type != DeviceType.Region && selectedList.Contains(x.RegionId.Value));
                    return await query.AnyAsync();
                }//  any device in ums device assigned to the delete list device= reject delete
                return false;
            }
        }

        private async Task ResetInternalDeviceRegionsAsync(List<int> selectedList)
        {
            // RequiresNew commits these changes independently of any ambient unit of work.
            using (var uow = _unitOfWorkManager.Begin(new UnitOfWorkOptions
            {
                IsTransactional = true,
                Scope = TransactionScopeOption.RequiresNew
            }))
            {

                var deviceIds = new List<int>();
                // Only devices with Type above 95, or Device or WebDevice, are detached; other
                // device types keep their RegionId.
                var allDevices = _deviceRepository.GetAll().Where(x => selectedList.Contains(x.RegionId.Value) && ((int)x.Type > 95 || x.Type == DeviceType.Device || x.Type == DeviceType.WebDevice)).ToList();
                foreach (var device in allDevices)
                {
                    device.RegionId = null;
                    deviceIds.Add(device.Id);
                }

                // The UmsDevice map rows are removed only for the devices detached above.
                await _regionMapRepository.DeleteAsync(x => selectedList.Contains(x.RegionId) && x.MapType == RegionMapType.UmsDevice && deviceIds.Contains(x.PrimaryId));

                await uow.CompleteAsync();

            }
        }

        private async Task ProcessBatchDeleteBackgound()
        {
            using (var db = quadavan.Services.quadavanServiceDbContext.CreateDbContext())
            {
                // Works through this user's SelectedForProcess ids in batches of 10. Ids with no
                // matching region are still added to mapList, so they are cleared as well.
                var idList = await db.CustomMaps.Where(x => x.MapType == CustomMapType.SelectedForProcess && x.PrimaryId == _userId)
                    .Select(x => x.ItemId).ToListAsync();
                var mapList = new List<int>();
                foreach (var id in idList)
                {
                    var region = await db.Regions.FirstOrDefaultAsync(x => x.Id == id);
                    if (region != null)
                    {
                        // The name is read before the row is deleted so the change event can still
                        // carry it.
                        var name = region.Name;
                        // Devices are detached before the region row is deleted, so no UmsDevice
                        // row is left pointing at a removed region.
                        await db.Database.ExecuteSqlInterpolatedAsync($"update UmsDevice set RegionId = null where RegionId = {id}");
                        await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsRegion where Id = {id}");
                        await RaiseDbActionEventAsync(DeviceType.Region, DbActionType.Deleted, id, name, _userId, _tenantId);
                    }

                    mapList.Add(id);
                    // With 23 ids, two batches of 10 go through ClearInProgessList and the last 3
                    // are removed by the delete after the loop.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }
                }
                // Removes every remaining SelectedForProcess row for this user, including any
                // partial batch left under 10.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.SelectedForProcess}");
                await db.SaveChangesAsync();
            }
        }


        private async Task<bool> RaiseEventAsync(DbActionType dbActionType, int id, string name, int? regionId)
        {
            // The region id becomes the device uid, while ParentUid carries the region name and
            // ControllerInfo the action name.
            var uid = UidHelper.BuildDeviceUid(DeviceType.Region, default, id);
            var evt = new EventCosInfo()
            {
                DeviceUid = uid,
                RegionId = regionId,
                ParentUid = name,
                OperatorId = _userId,
                TenantId = _tenantId,
                EventCode = EventCode.EDbOperation_Generic,
                EventInfoData = new EventInfoData()
                {
                    ControllerInfo = dbActionType.ToString()
                }
            };
            return await EventServiceClient.RaiseOperatorDbEventAsync(evt);
        }


        [HttpPost]
        public async Task<PagedResultDto<RegionControlDto>> GetRegionsForControl(GetAllRegionsInput input)
        {


            // Only the filter fields are copied. There is no paging or sorting, so every matching
            // row is returned and the count equals the list length.
            this.InputFilter = new GetAllWmsCommonsInput()
            {
                SelectedDeviceStatus = input.SelectedDeviceStatus,
                DeviceStatus = input.DeviceStatus,
                Filter = input.Filter,
                OperationListQuery = input.OperationListQuery
            };
            var query = await this.CreateQuery("Region_List_Query", dbSet => from q in dbSet select q);

            var pagedAndFiltered = query;

            var count = await pagedAndFiltered.CountAsync();

            var result = ObjectMapper.Map<List<RegionControlDto>>(await pagedAndFiltered.ToListAsync());
            return new PagedResultDto<RegionControlDto>(count, result);
        }



        private async Task<List<RegionDto>> BuildRegionDtosAsync(IQueryable<Region> pagedAndFiltered)
        {
            var nsd = await pagedAndFiltered.ToListAsync();
            var ndtos = new List<RegionDto>();

            return new List<RegionDto>(ndtos);
        }

        public async Task<GetRegionForEditDto> GetRegionForEdit(EntityDto input)
        {
            // Id 0 is rejected. The permission check runs before loading, and a missing region
            // returns an empty DTO instead of throwing.
            if (input.Id == 0)
            {
                throw new UserFriendlyException((int)QuadaVanExceptionCodes.Region_IdNotSpecified, this.L("RegionIdNotSpecified"));
            }

            await CheckAllowedRegionPermission(input.Id);
            var _region = await _regionRepository.FirstOrDefaultAsync(input.Id);
            if (_region == null)
            {
                return new GetRegionForEditDto();
            }

            var result = new GetRegionForEditDto
            {
                Region = ObjectMapper.Map<CreateOrEditRegionDto>(_region)
            };

            return result;
        }



        [AbpAuthorize("Pages.Administration.Regions.Edit")]
        public async Task<RegionAssignedDeviceCountDto> GetRegionAssignedDeviceCount(EntityDto input)
        {
            await CheckAllowedRegionPermission(input.Id);
            var body = new RegionAssignedDeviceCountDto();

            var assignedDevices = await GetAssignedDeviceIds(input.Id);

            var assignedSites = await GetAssignedSiteIds(input.Id);

            var siteIds = new List<int>();
            foreach (var ass in assignedSites.Distinct())
            {
                siteIds.Add(ass.Id);
            }

            // Sites are counted by distinct id; TotalSelectedItems counts assigned devices without
            // removing duplicates.
            body.SitesCount = siteIds.Distinct().ToList().Count;

            body.TotalSelectedItems = assignedDevices.Count;

            return body;
        }

        private async Task<List<int>> GetDeviceIdsBySitesAsync(IList<int> siteIds)
        {
            var ids = new List<int>();
            if (siteIds.Count > 0)
            {
                // All DeviceStatus rows are loaded once and filtered in memory for each site. A
                // site id given twice adds its devices twice.
                var deviceStatus = await _deviceRepository.GetAllListAsync();
                foreach (var site in siteIds)
                {
                    // Only rows whose Type is at or below Region and whose parent is the site are
                    // taken.
                    var matchedDevices = deviceStatus.Where(x => (int)x.Type <= (int)DeviceType.Region && x.SiteId == site).Select(x => x.Id).ToList();
                    ids.AddRange(matchedDevices);
                }
            }
            return ids;
        }

        [HttpPost]
        public async Task UpdateRegionAssigneds(UpdateDeviceAssignedsDto input)
        {
            await CheckAllowedRegionPermission(input.Id);
            // The audit log is sent only when the current unit of work completes; if it fails or
            // rolls back, nothing is sent.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await _regionAuditHelper.SendAuditLog();
            };
            var region = await _regionRepository.FirstOrDefaultAsync(input.Id);
            if (region != null)
            {
                var reloadUserSPermission = false;

                region.Name = input.Name;
                region.Notes = input.Notes;

                // Order matters: sub-regions first, then whole-site devices, then the explicit
                // device list. Site devices that also appear in DeviceRegionnUpdateDtos are
                // skipped, so the explicit add or remove decides them.
                reloadUserSPermission = await UpdateSubRegions(input, region, reloadUserSPermission);

                // Add All Controllers & Child Devices of Selected Site/s
                await AddAllDevicesOfSites(input, region);

                // Add / Remove Devices from Selected Door/s
                await AddOrRemoveDevices(input, region);

                if (reloadUserSPermission)
                {
                    // The permission cache is refreshed only when sub-region links were added or
                    // removed; device changes alone do not refresh it.
                    _servicePermissionManager.RefreshUserPermission();
                }

            }
            else
            {
                // A missing region aborts the update after the permission check has passed.
                throw new UserFriendlyException((int)QuadaVanExceptionCodes.Region_NotFoundItemWhileProcessing, $"Region {input.Id}");
            }

        }



        private async Task<bool> UpdateSubRegions(UpdateDeviceAssignedsDto input, Region region, bool reloadUserSPermission)
        {
            if (region == null || input == null)
            {
                return reloadUserSPermission;
            }
            // Operators without full access see only links to regions they are permitted, so links
            // to other regions are neither compared nor removed.
            var query = _regionMapRepository.GetAll().Where(regionMap => regionMap.MapType == RegionMapType.SubRegion && regionMap.RegionId == input.Id);

            var userPermissions = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var currentPermission = userPermissions;

            if (!currentPermission.FullAccess)
            {
                query = query.Where(regionMap => currentPermission.RegionIds.Contains(regionMap.PrimaryId));
            }
            var subRegionIds = await query.Select(regionMap => regionMap.PrimaryId).ToListAsync();

            //Auditing related
            if (_regionAuditHelper.GetUmsAuditInfo() == null)
            {
                _regionAuditHelper.InitRegionAudit(region, _userId);
            }

            if (input.AssignedRegionIds != null)
            {
                foreach (var r in input.AssignedRegionIds)
                {
                    //add link r to remoteRegion
                    if (!subRegionIds.Contains(r))
                    {
                        await _regionMapRepository.InsertAsync(new RegionMap()
                        {
                            RegionId = region.Id,
                            MapType = RegionMapType.SubRegion,
                            PrimaryId = r
                        });
                        reloadUserSPermission = true;
                        var rRegion = await _regionRepository.FirstOrDefaultAsync(r);
                        _regionAuditHelper.AddSubRegionChangeLog(rRegion, true);//Only for Region Audit.
                    }
                }
            }

            // Every visible link missing from AssignedRegionIds is removed. For example, existing
            // {2,5,7} with assigned {5,9} inserts 9 and deletes 2 and 7.
            subRegionIds.RemoveAll(x => input.AssignedRegionIds == null || input.AssignedRegionIds.Contains(x));
            if (subRegionIds.Count > 0)
            {
                await _regionMapRepository.DeleteAsync(x => x.MapType == RegionMapType.SubRegion && x.RegionId == region.Id && subRegionIds.Contains(x.PrimaryId));
                reloadUserSPermission = true;

                foreach (var remoteRegion in subRegionIds)
                {
                    var remRegion = await _regionRepository.FirstOrDefaultAsync(remoteRegion);
                    if (remRegion != null)
                    {
                        _regionAuditHelper.AddSubRegionChangeLog(remRegion, false);//Only for Region Audit.
                    }
                }
            }

            return reloadUserSPermission;
        }

        private async Task AddAllDevicesOfSites(UpdateDeviceAssignedsDto input, Region region)
        {
            if (input.AssignedSiteIds != null)
            {
                var deviceIdBySites = await GetDeviceIdsBySitesAsync(input.AssignedSiteIds);
                foreach (var devId in deviceIdBySites)
                {
                    // When DeviceRegionnUpdateDtos is null, every device of the selected sites is
                    // added.
                    var existingSelectedDevice = input.DeviceRegionnUpdateDtos?
                        .FirstOrDefault(x => x.DeviceId == devId);

                    if (existingSelectedDevice is null)
                    {
                        await AddDeviceToRegionAsync(region.Id, devId);
                        await _regionAuditHelper.AddDeviceToRegionChangeLogAsync(devId, true, _deviceRepository);
                    }
                }
            }
        }

        private async Task AddOrRemoveDevices(UpdateDeviceAssignedsDto input, Region region)
        {
            //Auditing related
            if (_regionAuditHelper.GetUmsAuditInfo() == null)
            {
                _regionAuditHelper.InitRegionAudit(region, _userId);
            }
            if (input.DeviceRegionnUpdateDtos == null)
            {
                return;
            }
            foreach (var d in input.DeviceRegionnUpdateDtos)
            {
                if (d.AddOrRemove)
                {
                    await AddDeviceToRegionAsync(region.Id, d.DeviceId);
                    await _regionAuditHelper.AddDeviceToRegionChangeLogAsync(d.DeviceId, true, _deviceRepository);

                }
                else
                {
                    await RemoveDeviceFromRegionAsync(region.Id, d.DeviceId);
                    await _regionAuditHelper.AddDeviceToRegionChangeLogAsync(d.DeviceId, false, _deviceRepository);
                }
            }
        }


        private async Task AddOrRemoveDevicesBackground(UpdateDeviceAssignedsDto input, Region region,
            quadavanDbContext db, RegionMapType regionMapType = RegionMapType.UmsDevice)
        {
            //Auditing related
            if (_regionAuditHelper.GetUmsAuditInfo() == null)
            {
                _regionAuditHelper.InitRegionAudit(region, _userId);
            }
            // Same batching as the delete: every 10 devices are moved through UpdateCustomMapList
            // and saved.
            var mapList = new List<int>();
            foreach (var device in input.DeviceRegionnUpdateDtos)
            {
                if (device.AddOrRemove)
                {
                    await AddDeviceToRegionBackground(region.Id, device.DeviceId, db, regionMapType);
                    await _regionAuditHelper.AddDeviceToRegionChangeLogAsync(device.DeviceId, true, db, regionMapType);
                }
                else
                {
                    await RemoveDeviceFromRegionBackground(region.Id, device.DeviceId, db, regionMapType);
                    await _regionAuditHelper.AddDeviceToRegionChangeLogAsync(device.DeviceId, false, db, regionMapType);
                }

                mapList.Add(device.DeviceId);
                if (mapList.Count == 10)
                {
                    await UpdateCustomMapList(db, mapList);
                    mapList.Clear();
                    await db.SaveChangesAsync();
                }
            }
            // Whatever is still SelectedForProcess for this user, including a partial batch, is
            // marked InProgress at the end.
            await db.Database.ExecuteSqlInterpolatedAsync($"update UmsCustomMap set MapType = {(int)CustomMapType.InProgress} where PrimaryId = {_userId} and MapType = {(int)CustomMapType.SelectedForProcess}");

            await db.SaveChangesAsync();

            // Here the audit log is sent directly, not on unit-of-work completion, because this
            // runs on its own context.
            await _regionAuditHelper.SendAuditLog();
        }
        public async Task<int> CreateOrEdit(CreateOrEditRegionDto input)
        {
            // A null or zero Id creates a new region, and Create writes the new id back into input
            // so it can be returned.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            return input.Id.Value;
        }


        [AbpAuthorize("Pages.Administration.Regions.Create")]
        protected virtual async Task Create(CreateOrEditRegionDto input)
        {
            var region = ObjectMapper.Map<Region>(input);
            if (AbpSession.TenantId != null)
            {
                // TenantId is set only when the session has a tenant; otherwise the mapped value
                // stays.
                region.TenantId = AbpSession.TenantId;
            }
            var insertedId = await _regionRepository.InsertAndGetIdAsync(region);
            input.Id = insertedId;

            // Copying brings over sub-region links and device assignments only; user-region links
            // of the source are not copied.
            if (input.CopyEntityId > 0 && insertedId > 0)
            {
                //copy lists
                var assignedList = await GetAssignedRegionIds(input.CopyEntityId);

                foreach (var d in assignedList)
                {
                    var success = await _regionMapRepository.InsertAsync(new RegionMap()
                    {
                        RegionId = insertedId,
                        MapType = RegionMapType.SubRegion,
                        PrimaryId = d
                    });
                }
                var assignedDevices = await GetAssignedDeviceIds(input.CopyEntityId);

                foreach (var device in assignedDevices)
                {
                    await AddDeviceToRegionAsync(insertedId, device);
                }
            }

            // The create event is raised after the copied links and devices are written.
            await RaiseDbActionEventAsync(DeviceType.Region, DbActionType.Added, input.Id.Value, input.Name);

            var userPermissions = await _servicePermissionManager.GetUserLoginPermissionAsync((int)AbpSession.UserId.Value);


            // An operator without full access gets a UserRegion link to the new region so they can
            // still see it; full access needs none. When no permissions are found, no link is
            // added.
            if (userPermissions != null && !userPermissions.FullAccess)
            {
                await _regionMapRepository.InsertAsync(new RegionMap()
                {
                    PrimaryId = (int)AbpSession.UserId.Value,
                    RegionId = insertedId,
                    MapType = RegionMapType.UserRegion
                });
                _servicePermissionManager.RefreshUserPermission(AbpSession.UserId.Value);
            }
        }


    }
}
