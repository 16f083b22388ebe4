/*
 * Stores the cardholder maintenance settings (inactivity warning, auto-expire, auto-void) as JSON
 * in the system device's DeviceConfig row, and manages which cardholders are exempt from
 * inactivity through their InactivityExempted flag. The settings reads deserialize that JSON.
 * CreateOrEdit inserts or updates it, and once the unit of work completes it sends either a
 * field-level change audit or an Added db action event. The exemption list splits cardholders into
 * an assigned query (flag true) and an unassigned query (flag false or null), and the base list
 * service's paging and select-all overrides share these queries. Assign and unassign prepare the
 * selected ids and record the user and their region. After the unit of work completes, a
 * background pass sets the flag on each selected cardholder in its own DbContext, clears
 * in-progress entries in groups of ten, deletes the user's custom map rows and sends the collected
 * audits.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Dependency;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Localization;
using Abp.Authorization;
using quadavan.Authorization;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using System.Linq.Dynamic.Core;
using Abp.Linq.Extensions;
using Abp;
using quadavan.Auditing;
using System.Linq.Expressions;
using System.Collections;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.CardholderMaintenance")]
    public partial class CardholderMaintenanceAppService : quadavanOperationListAppServiceBase<CardHolderForViewDto>, ICardholderMaintenanceAppService
    {
        /// <summary>
        /// MapType value used to delete the current user's UmsCustomMap rows at the end of a
        /// background exemption update.
        /// </summary>
        private const int CardholderCustomMapType = 9;

        private readonly ILogger<CardholderMaintenanceAppService> _logger;
        /// <summary>
        /// Holds the system device id once Update runs and -1 before that; CreateOrEdit returns it,
        /// and the completion handler raises its db action event only when it is above zero.
        /// </summary>
        private int _auditId;
        private readonly IRepository<CardHolder> _cardHolderRepository;
        private readonly IRepository<Department> _departmentRepository;
        private readonly ILocalizationManager _localizationManager;

        /// <summary>
        /// Set to true by AssignSelectedItems and to false by UnassignSelectedItems, so
        /// GetSelectedItemsQuery knows which side of the exemption list a select-all selection was
        /// taken from.
        /// </summary>
        private bool _assignSelectedItems;

        public CardholderMaintenanceAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IUnitOfWorkManager unitOfWorkManager,
            ILogger<CardholderMaintenanceAppService> logger,
            ILocalizationManager localizationManager,
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IRepository<CardHolder> cardHolderRepository,
            IRepository<Department> departmentRepository,
            IRepository<RegionMap> regionMapRepository,
            IServicePermissionManager servicePermissionManager,
            IWmsRegionsAppService regionsAppService)
            : base(listAppService, customMapRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _logger = logger;

            // UMS Audit
            _auditId = -1;
            _cardHolderRepository = cardHolderRepository;

            _departmentRepository = departmentRepository;

            _servicePermissionManager = servicePermissionManager;

            _localizationManager = localizationManager;
            _regionsAppService = regionsAppService;
            _regionMapRepository = regionMapRepository;
        }

        /// <summary>
        /// Looks up the system device's sub-config for the given subtype and deserializes its JSON;
        /// returns null when there is no row or the stored JSON is null or empty.
        /// </summary>
        public async Task<CardholderMaintenanceForViewDto> GetCardholderMaintenanceForView(int systemSubtype)
        {
            var systemDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.System);

            var deviceConfig = await GetDeviceSubConfig(systemDevice.Id, systemSubtype);
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                return JsonSerializer.Deserialize<CardholderMaintenanceForViewDto>(deviceConfig.ConfigData);

            return null;
        }

        /// <summary>
        /// Does the same lookup as the view method, but when nothing is stored it returns defaults
        /// (warning after 30, expire after 60, auto-void off), so the edit form always gets values.
        /// </summary>
        public async Task<CreateOrEditCardholderMaintenanceDto> GetCardholderMaintenanceForEdit(int systemSubtype)
        {
            var systemDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.System);

            var deviceConfig = await GetDeviceSubConfig(systemDevice.Id, systemSubtype);
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
                return JsonSerializer.Deserialize<CreateOrEditCardholderMaintenanceDto>(deviceConfig.ConfigData);

            return new CreateOrEditCardholderMaintenanceDto()
            {
                InactivityWarningAfter = 30,
                AutoExpireAfter = 60,
                AutoVoid = false
            };
        }

        /// <summary>
        /// The handler is attached before Update so it runs only when the unit of work completes;
        /// _umsAuditInfo is set only when an existing config is modified, so a modification sends
        /// its change log, while a first insert leaves it null and raises an Added event for the
        /// system device instead.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditCardholderMaintenanceDto input)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_umsAuditInfo != null)
                {
                    await SendAuditLog();
                }
                else if (_auditId > 0)
                {
                    await RaiseDbActionEventAsync(DeviceType.System, DbActionType.Added, _auditId, L("CardholderMaintenance"));
                }
            };

            await Update(input);
            return _auditId;
        }

        /// <summary>
        /// Serializes the whole input as the config JSON; if GetDeviceConfig finds stored data, the
        /// CardholderMaintenance subtype row is reloaded, diffed for the audit and updated in
        /// place, otherwise a new row is inserted.
        /// </summary>
        private async Task Update(CreateOrEditCardholderMaintenanceDto input)
        {
            var systemDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Type == DeviceType.System);
            _auditId = systemDevice.Id;

            var updateDeviceConfig = new DeviceConfig
            {
                DeviceId = systemDevice.Id,
                SubType = (int)SystemSubtype.CardholderMaintenance,
                TenantId = AbpSession.TenantId,
                ConfigData = JsonSerializer.Serialize(input)
            };

            var previousConfig = await GetDeviceConfig(systemDevice.Id);

            if (previousConfig != null && previousConfig.ConfigData != null)
            {
                var rec = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == systemDevice.Id && x.SubType == (int)SystemSubtype.CardholderMaintenance);
                // Audit has to run before ConfigData is overwritten, because it reads the stored
                // JSON as the previous values.
                Audit(input, systemDevice, rec);

                rec.ConfigData = JsonSerializer.Serialize(input);
                await _deviceConfigRepository.UpdateAsync(rec);
            }
            else
            {
                await _deviceConfigRepository.InsertAsync(updateDeviceConfig);
            }
        }

        /// <summary>
        /// Builds a Modified audit record with one ChangeLog per setting whose stored value differs
        /// from the input; e.g. stored AutoExpireAfter 60 and input 90 adds Field AutoExpireAfter,
        /// Old "60", New "90". The record goes into _umsAuditInfo even when no field changed.
        /// </summary>
        private void Audit(CreateOrEditCardholderMaintenanceDto input, Device system, DeviceConfig rec)
        {
            var auditInfo = new UmsAuditInfo
            {
                OperatorId = (int)AbpSession.UserId,
                DeviceName = L("CardholderMaintenance"),
                EventUid = system.DeviceUid,
                DeviceType = DeviceType.CardholderMaintenance,
                DbActionType = DbActionType.Modified,
                SiteId = system.SiteId,
                RegionId = system.RegionId,
                TenantId = system.TenantId,
                ControllerId = system.ParentId,
                ChangeLogs = new List<ChangeLog>(),
            };

            var prevValue = JsonSerializer.Deserialize<CreateOrEditCardholderMaintenanceDto>(rec.ConfigData);

            // Replaces the list from the initializer, so the change logs start empty either way.
            auditInfo.ChangeLogs = new List<ChangeLog>();
            if (prevValue.AutoVoid != input.AutoVoid)
            {
                auditInfo.ChangeLogs.Add(new ChangeLog { Field = "AutoVoid", Old = $"{prevValue.AutoVoid}", New = $"{input.AutoVoid}" });
            }
            if (prevValue.InactivityWarningAfter != input.InactivityWarningAfter)
            {
                auditInfo.ChangeLogs.Add(new ChangeLog { Field = "InactivityWarningAfter", Old = $"{prevValue.InactivityWarningAfter}", New = $"{input.InactivityWarningAfter}" });
            }
            if (prevValue.AutoExpireAfter != input.AutoExpireAfter)
            {
                auditInfo.ChangeLogs.Add(new ChangeLog { Field = "AutoExpireAfter", Old = $"{prevValue.AutoExpireAfter}", New = $"{input.AutoExpireAfter}" });
            }

            _umsAuditInfo = auditInfo;
        }

        public Task<PagedResultDto<UmsDeviceCommonDto>> GetAll(GetControllerCommonsInput input)
        {
            throw new NotImplementedException();
        }

        public Task Delete(EntityDto input)
        {
            throw new NotImplementedException();
        }

        // Exempted List and Logic

        protected override Task<int> GetAllQueryCount<T>(T filterParam)
        {
            throw new NotImplementedException();
        }

        protected override Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Lists the currently exempted cardholders and falls back to sorting by last name
        /// ascending before the base ProcessResponseAsync sorts and pages them.
        /// </summary>
        protected override async Task<PagedResultDto<CardHolderForViewDto>> GetAssignedList(ListCommonInput input)
        {
            var allItems = await GetAllCardholdersAssignedExemptionQuery(input);

            // filter on sorting type
            if (string.IsNullOrEmpty(input.Sorting))
            {
                // The default is written into the input itself, so ProcessResponseAsync sees it as
                // the requested sorting.
                input.Sorting = "lastname asc";
            }

            var resulItem = await this.ProcessResponseAsync(input, allItems);

            return resulItem;
        }

        /// <summary>
        /// Starts from PrepareDevicesQuery and keeps rows whose flag is true; when OnlySelected is
        /// true it also keeps only ids in _selectedList, otherwise there is no selection filter;
        /// each row is projected to the view DTO, with EmployeeId mapped to EmployeeNumber.
        /// </summary>
        private async Task<IQueryable<CardHolderForViewDto>> GetAllCardholdersAssignedExemptionQuery(ListCommonInput input)
        {
            var query = await PrepareDevicesQuery(input);

            return from cardholder in query.Where(x => x.InactivityExempted == true)
                   where (input.OnlySelected == true && _selectedList.Contains(cardholder.Id)) || input.OnlySelected != true
                   select new CardHolderForViewDto()
                   {
                       Id = cardholder.Id,
                       FirstName = cardholder.FirstName,
                       LastName = cardholder.LastName,
                       EmployeeNumber = cardholder.EmployeeId,
                       Remarks = cardholder.Remarks,
                       InactivityExempted = cardholder.InactivityExempted,
                   };
        }

        protected override async Task<PagedResultDto<CardHolderForViewDto>> GetUnassignedList(ListCommonInput input)
        {
            var allItems = await GetAllCardholdersUnassignedExemptionQuery(input);

            // filter on sorting type
            if (string.IsNullOrEmpty(input.Sorting))
            {
                input.Sorting = "lastname asc";
            }

            var resulItem = await this.ProcessResponseAsync(input, allItems);

            return resulItem;
        }

        private async Task<IQueryable<CardHolderForViewDto>> GetAllCardholdersUnassignedExemptionQuery(ListCommonInput input)
        {
            var query = await PrepareDevicesQuery(input);

            // A null flag counts as not exempted, so cardholders whose flag was never set appear
            // on the unassigned side.
            return from cardholder in 
                       query.Where(x => x.InactivityExempted == false || x.InactivityExempted == null)
                   where ((input.OnlySelected == true && _selectedList.Contains(cardholder.Id)) || input.OnlySelected != true)
                   select new CardHolderForViewDto()
                   {
                       Id = cardholder.Id,
                       FirstName = cardholder.FirstName,
                       LastName = cardholder.LastName,
                       EmployeeNumber = cardholder.EmployeeId,
                       Remarks = cardholder.Remarks,
                       InactivityExempted = cardholder.InactivityExempted,
                   };
        }

        /// <summary>
        /// Hands the base helper this side's id loader and query builder, so select-all on the
        /// assigned list works from the exempted cardholders.
        /// </summary>
        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            return await this.SelectAllAssignedHelper<CardHolderForViewDto>(input, GetAllAssignedItemsQuery, GetAllCardholdersAssignedExemptionQuery);
        }

        /// <summary>
        /// Returns the ids of at most the first 5000 rows of the assigned query, ordered by the
        /// input's sorting or by last name ascending; param has to be a ListCommonInput, because
        /// the cast result is used directly.
        /// </summary>
        private async Task<IList<int>> GetAllAssignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var queryString = await GetAllCardholdersAssignedExemptionQuery(input);

            var orderedQueryString = queryString.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting);

            var result = await orderedQueryString.PageBy(new PagedResultRequestDto
            {
                MaxResultCount = 5000,
                SkipCount = 0,
            }).ToListAsync();

            return result.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Updates the selection with the unassigned ids; when the result reports SelectedAll, the
        /// count becomes the total of unassigned cardholders minus result.Count, e.g. 120
        /// unassigned and a result count of 5 return 115.
        /// </summary>
        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            var result = await this.UpdateSelectAll(input, GetAllUnassignedItemsQuery, assign: true);

            if (result.SelectedAll)
            {
                // The fresh input carries only Id, so no OnlySelected filter narrows the total
                // that is counted.
                var query = await GetAllCardholdersUnassignedExemptionQuery(new ListCommonInput { Id = input.Id });
                result.Count = await query.CountAsync() - result.Count;
            }

            return result.Count;
        }

        /// <summary>
        /// Does the same as the assigned id loader, but over the unassigned query: at most 5000
        /// ids, ordered by the input's sorting or by last name ascending.
        /// </summary>
        private async Task<IList<int>> GetAllUnassignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var queryString = await GetAllCardholdersUnassignedExemptionQuery(input);

            var orderedQueryString = queryString.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting);

            var result = await orderedQueryString.PageBy(new PagedResultRequestDto
            {
                MaxResultCount = 5000,
                SkipCount = 0,
            }).ToListAsync();

            return result.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Ignores the repository it is given and always builds the selection from the cardholder
        /// repository.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> a)
        {
            return base.GetSelectedItemsQuery(_cardHolderRepository);
        }

        /// <summary>
        /// When everything is selected, rebuilds the selection from the exemption queries with
        /// OnlySelected: an assign reads ids from the unassigned side and an unassign from the
        /// assigned side, because that is where the selected rows currently are; any device type
        /// other than CardHolder yields null. Otherwise it falls back to the base selection over
        /// cardholders.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType deviceType)
        {
            if (_allSelected)
            {
                var input = new ListCommonInput { OnlySelected = true };
                Task<IQueryable<CardHolderForViewDto>> query = null;
                switch (deviceType)
                {
                    case DeviceType.CardHolder:
                        if (_assignSelectedItems)
                        {
                            query = GetAllCardholdersUnassignedExemptionQuery(input);
                        }
                        else
                        {
                            query = GetAllCardholdersAssignedExemptionQuery(input);
                        }
                        break;
                }
                return query != null ? query.Result.Select(x => x.Id) : null;
            }
            else
                return base.GetSelectedItemsQuery(_cardHolderRepository);
        }

        /// <summary>
        /// The background assignment is registered to start only after the current unit of work
        /// completes, then the selection is prepared and the user and region are recorded for that
        /// pass; the method returns true once this setup is done.
        /// </summary>
        protected override async Task<bool> AssignSelectedItems(int id, DeviceType a)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(async () => await AssignCardholdersBackground(),
                    System.Threading.CancellationToken.None);
            };

            // GetSelectedItemsQuery reads this flag on select-all, so it is set before the
            // selection is prepared.
            _assignSelectedItems = true;
            await PrepareSelectedList(DeviceType.CardHolder);

            // The background pass reads _userId and the region set by SetOperatorRegionId for its
            // audits and for deleting the user's custom map rows.
            _userId = (int)GetCurrentUser().Id;
            await SetOperatorRegionId(_userId);
            return true;
        }

        /// <summary>
        /// Mirrors AssignSelectedItems, but sets the mode flag to false and starts the unassign
        /// pass, which clears the exemption flag.
        /// </summary>
        protected override async Task<bool> UnassignSelectedItems(int id, DeviceType a)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(async () => await UnassignCardholdersBackground(),
                    System.Threading.CancellationToken.None);
            };

            _assignSelectedItems = false;
            await PrepareSelectedList(DeviceType.CardHolder);

            _userId = (int)GetCurrentUser().Id;
            await SetOperatorRegionId(_userId);
            return true;
        }

        private async Task AssignCardholdersBackground()
        {
            await UpdateCardholdersBackground(true, _operatorRegionId);
        }

        private async Task UnassignCardholdersBackground()
        {
            await UpdateCardholdersBackground(false, _operatorRegionId);
        }

        /// <summary>
        /// Runs on its own DbContext from CreateDbContext, because it starts after the request's
        /// unit of work completes; each cardholder found is audited with the operator's region, has
        /// its flag set to the given value and is saved right away; ids that are not found are
        /// skipped but still count toward the in-progress batch.
        /// </summary>
        private async Task UpdateCardholdersBackground(bool assignedOrUnassigned, int operatorRegionId)
        {
            using var ctxBackground = quadavanServiceDbContext.CreateDbContext();
            var objectsInProgress = new List<int>();
            List<UmsAuditInfo> listAuditInfo = new List<UmsAuditInfo>();
            foreach (var cardholderId in _selectedList)
            {
                var cardholder = await ctxBackground.CardHolders.FirstOrDefaultAsync(x => x.Id == cardholderId);

                if (cardholder != null)
                {
                    CardHolderAuditHelper auditHelper = new CardHolderAuditHelper(_localizationManager);
                    // The audit is initialised from the cardholder and the user id before the flag
                    // is changed.
                    auditHelper.InitCardHolderAudit(null, cardholder, _userId);
                    UmsAuditInfo auditInfo = auditHelper.GetUmsAuditInfo();
                    auditInfo.RegionId = operatorRegionId;
                    cardholder.InactivityExempted = assignedOrUnassigned;
                    ctxBackground.CardHolders.Update(cardholder);
                    await ctxBackground.SaveChangesAsync();

                    string description = assignedOrUnassigned ? 
                        L("AssignCardholderToExemptionlist", cardholder.Id) : 
                        L("UnassignCardholderFromExemptionlist", cardholder.Id);
                    // For an assign, Old reads as unassigned and New as assigned; for an unassign
                    // the two texts are swapped.
                    auditHelper.GetUmsAuditInfo().ChangeLogs.Add(new ChangeLog
                    {
                        Field = description,
                        Old = assignedOrUnassigned ? L("UnassignedCardholderFromExemptionlist") : L("AssignedCardholderToExemptionlist") ,
                        New = assignedOrUnassigned ? L("AssignedCardholderToExemptionlist") : L("UnassignedCardholderFromExemptionlist")
                    });
                    listAuditInfo.Add(auditInfo);
                    auditHelper = null;
                    auditInfo = null;

                }

                objectsInProgress.Add(cardholderId);

                // After every 10 processed ids, those ids go to ClearInProgessList and the context
                // is saved; e.g. with 25 ids this happens after the 10th and 20th ids, and the
                // last 5 are not passed to it in this loop.
                if (objectsInProgress.Count == 10)
                {
                    await ClearInProgessList(ctxBackground, objectsInProgress);
                    objectsInProgress.Clear();
                    await ctxBackground.SaveChangesAsync();
                }
            }
            // Deletes the current user's custom map rows of CardholderCustomMapType;
            // ExecuteSqlInterpolatedAsync sends the interpolated values as SQL parameters.
            await ctxBackground.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {CardholderCustomMapType}");
            await ctxBackground.SaveChangesAsync();

            // Audits are sent only after all updates and the cleanup are done, one for each
            // cardholder that was found.
            foreach(UmsAuditInfo info in listAuditInfo)
            {
                await AuditHelper.SendAuditLog(info);
            }
        }
    }
}
