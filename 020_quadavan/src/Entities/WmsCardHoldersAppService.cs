using Abp.Authorization;
using Microsoft.EntityFrameworkCore;
using Abp.Linq.Extensions;
using System.Linq.Dynamic.Core;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;
using Abp.UI;
using Abp.Collections.Extensions;
using Abp.Domain.Uow;
using Abp.Domain.Repositories;
using Microsoft.Extensions.Logging;
using quadavan.Entities.Exporting;
using quadavan.Notifications;
using Abp.Domain.Entities.Auditing;

using System;
using System.Linq;
using System.Threading;
using System.Text.Json;
using quadavan.Auditing;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using Microsoft.AspNetCore.Mvc;
using quadavan.Storage;
using quadavan.Services;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Dto;
using Abp.Localization;
 

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.CardHolders", "Pages.Reports", "Pages.HistoryLogs")]
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        private readonly ILogger<WmsCardHoldersAppService> _logger;

        private readonly IRepository<WmsCredential> _credentialRepository;
        private readonly IRepository<Department> _departmentRepository;
        private readonly IRepository<CardHolder> _cardHolderRepository;
        private readonly IRepository<Region> _regionRepository;
        private readonly IWmsUAGsAppService _wmsUAGsAppService;
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        private readonly IRepository<MELLALIOMap> _mellalioMapRepository;
        private readonly IRepository<CredentialGroup> _credGroupRepository;
        private readonly IRepository<BlobData> _blobDataRepository;
        private readonly IRepository<UserNumber> _userNumberRepository;
        private readonly IRepository<UnifiedAccessGroup> _uagRepository;
        private readonly IRepository<CustomField> _customFieldRepository;

        private readonly IWmsCredentialsAppService _credAppService;
        private readonly ICardHoldersCsvExporter _cardHoldersCsvExporter;

        private int _cardholderId;
        private int? _uagId;
        private CardHolderAuditHelper _cardHolderAuditHelper;

        private ILocalizationManager _localizationManager;
        private string _csvContent;
        private Dictionary<int, (int, CustomDataType)> _customFieldMap;

        private readonly ITempFileCacheManager _tempFileCacheManager;
        private const string _logFileName = "ImportedCardholders.csv";

        private string _importedCardholderLog;

        private List<UserPacket>? _userDeletePacket;
        private List<SendConfigMsg>? _userConfigs;
        private readonly ILordavoAppNotifier _appNotifier;
        private bool? _filterTrueFalse;
        private List<int>? _hasChildrenList;

#nullable enable
        private bool _assignSelectedItems;
        private BulkEditCardHoldersDto? _bulkEditInput;
#nullable disable

        public WmsCardHoldersAppService(IListAppService listAppService, ILogger<WmsCardHoldersAppService> logger,
            IServicePermissionManager servicePermissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<CustomMap> customMapRepository, 
            IRepository<WmsCredential> credentialRepository, 
            IRepository<Department> departmentRepository, 
            IRepository<CardHolder> cardHolderRepository,
            IRepository<RegionMap> regionMapRepository,
            IRepository<Region> regionRepository,
            IRepository<Site> siteRepository,
            IRepository<ControllerAccessGroup> mellalioRepository,
            IRepository<MELLALIOMap> mellalioMapRepository,
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IRepository<CredentialGroup> credTypeRepository,
            IRepository<BlobData> blobDataRepository,
            IRepository<UserNumber> userNumberRepository,
            IRepository<UnifiedAccessGroup> uagRepository,
            IRepository<CustomField> customFieldRepository,
            IWmsRegionsAppService regionsAppService,
            IWmsUAGsAppService wmsUAGsAppService,
            ILocalizationManager localizationManager,
            ITempFileCacheManager tempFileCacheManager,
            IWmsCredentialsAppService credentialsAppService,
            ICardHoldersCsvExporter cardHoldersCsvExporter,
            ILordavoAppNotifier appNotifier)
            : base(listAppService, mellalioRepository, customMapRepository, siteRepository)
        {
            _logger = logger;

            _credentialRepository = credentialRepository;
            _departmentRepository = departmentRepository;
            _cardHolderRepository = cardHolderRepository;
            _regionMapRepository = regionMapRepository;
            _regionRepository = regionRepository;
            _regionsAppService = regionsAppService;
            _wmsUAGsAppService = wmsUAGsAppService;
            _servicePermissionManager = servicePermissionManager;
            _unitOfWorkManager = unitOfWorkManager;
            _mellalioRepository = mellalioRepository;
            _mellalioMapRepository = mellalioMapRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _credGroupRepository = credTypeRepository;
            _blobDataRepository = blobDataRepository;
            _userNumberRepository = userNumberRepository;
            _uagRepository = uagRepository;
            _customFieldRepository = customFieldRepository;
            _deviceRepository = deviceRepository;
            _localizationManager = localizationManager;
            _tempFileCacheManager = tempFileCacheManager;
            _credAppService = credentialsAppService;
            _cardHoldersCsvExporter = cardHoldersCsvExporter;
            _appNotifier = appNotifier;
        }

        private async Task<IQueryable<CardHolderForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            var userDepartments = await _listAppService.GetDepartmentsForUser((int)GetCurrentUser().Id); 
            var isAdmin = await _listAppService.IsCurrentUserAdmin();
            var assignedRegionId = 0;

            if (!isAdmin)
            {
                var regIds = GetAllowedRegionsForCurrentUser();
                if (regIds == null || regIds.Count == 0)
                {
                    assignedRegionId = -1;
                }
                else
                {
                    assignedRegionId = regIds[0];
                }
            }

            var credFilter = _credAppService.GetCredentialFilter(true);

            var query = from o in _cardHolderRepository.GetAll().IgnoreQueryFilters().AsNoTracking()
                        select new CardHolderForViewDto
                        {
                            Id = o.Id,
                            Firstname = o.Firstname,
                            Lastname = o.Lastname,
                            Email = o.Email,
                            Employeenumber = o.Employeenumber,
                            Notificationemail = o.Notificationemail,
                            Isenabled = o.Isenabled,
                            Expires = o.Expires == true,
                            Visitorrecord = o.Visitorrecord == true,
                            Creationdate = o.Creationdate,
                            Startdatenullable = o.Startdatenullable,
                            Expirydatenullable = o.Expirydatenullable,
                            Activationnullable = o.Activationnullable,
                            RegionId = o.RegionId,
                            RegionName = o.Region.Name,
                            SiteId = o.Region.SiteId,
                            SiteName = o.Region.Site.Name,
                            Status = o.Status,
                            StatusFmt = o.Status == CredentialStatus.Processing ? "Processing" : "Idle",
                            LockdownRoomsTailed = o.LockdownRoomsTailed == true,
                            Visitor = o.Visitorrecord == true,
                            NodeId = o.RegionId,
                            vPhones = o.PhoneNumbers,
                            vEmails = o.Emails,
                            CustomData = o.CustomData,
                            HasChildren = false,
                            Credentials = _credentialRepository.GetAll().IgnoreQueryFilters()
                            .Where(x => o.CurrentCredentials.Contains(x.Id.ToString()))
                            .Where(x => x.Credentialtype != CredentialFacilityType.Custom || x.CncId == null)
                            .Select(x => x.Credential)
                            .ToList()
                        };

            var filteredCardHolders = query
                .WhereIf(!String.IsNullOrEmpty(input.Filter),
                    e => e.Firstname.ToLower().Contains(input.Filter.ToLower())
                    || e.Lastname.ToLower().Contains(input.Filter.ToLower())
                    || e.vPhones.ToLower().Contains(input.Filter.ToLower())
                    || e.Email.ToLower().Contains(input.Filter.ToLower())
                    || e.Credentials.Any(cred => cred.Contains(input.Filter))
                    || e.SqlString(BaseEntityHelper.FullNameSql).ToLower().Contains(input.Filter.ToLower())
                    || e.Employeenumber.Contains(input.Filter))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Firstname),
                    e => e.Firstname.ToLower().Contains(input.Filter_Firstname.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Lastname),
                    e => e.Lastname.ToLower().Contains(input.Filter_Lastname.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Email),
                    e => e.Email.ToLower().Contains(input.Filter_Email.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Employeenumber),
                    e => e.Employeenumber.Contains(input.Filter_Employeenumber))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Notificationemail),
                    e => e.Notificationemail.ToLower().Contains(input.Filter_Notificationemail.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Cardholdertype),
                    e => e.Cardholdertype.Contains(input.Filter_Cardholdertype))
                .WhereIf(userDepartments != null, e => true)
                .WhereIf(input.Filter_Deactivated == true, e => e.Isenabled == false)
                .WhereIf(input.Filter_Active == true, e => e.Isenabled == true)
                .WhereIf(input.Filter_Expires == true, e => e.Expires == true)
                .WhereIf(input.IncludeDeleted == false, e => e.Status != CredentialStatus.Deleted)
                .WhereIf(input.Filter_Visitorrecord == true, e => e.Visitorrecord == true)
                .WhereIf(!input.RegionId.IsNullOrEmpty(), e => input.RegionId == e.NodeId)
                .WhereIf(input.Filter_CurrentCredentials != null, e => e.CurrentCredentials != null && e.CurrentCredentials == input.Filter_CurrentCredentials)
                .WhereIf(!input.Filter_CurrentCredential.IsNullOrEmpty(), e => e.CurrentCredentials != null && e.CurrentCredentials.Contains(input.Filter_CurrentCredential))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Status) && input.Filter_Status == "Processing", e => e.Status == CredentialStatus.Processing)
                .WhereIf(!String.IsNullOrEmpty(input.Filter_LastName),
                    e => e.Lastname.ToLower().ToLower().Contains(input.Filter_LastName.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_FirstName),
                    e => e.Firstname.ToLower().ToLower().Contains(input.Filter_FirstName.ToLower()))
                .WhereIf(input.Filter_Start != null && input.Filter_Start > DateTime.MinValue,
                    e => e.Startdatenullable >= input.Filter_Start)
                .WhereIf(input.Filter_End != null && input.Filter_End > DateTime.MinValue,
                    e => e.Expirydatenullable <= input.Filter_End)
                .WhereIf(input.Filter_TimeStart != null && input.Filter_TimeStart > DateTime.MinValue,
                    e => e.Activationnullable >= input.Filter_TimeStart)
                .WhereIf(input.Filter_TimeEnd != null && input.Filter_TimeEnd > DateTime.MinValue,
                    e => e.Expirydatenullable <= input.Filter_TimeEnd)
                .WhereIf(!input.Filter_CloneId.IsNullOrEmpty(), e => e.Id != input.Filter_CloneId)
                .WhereIf(!input.Filter_HasThisCredential.IsNullOrEmpty(), e => e.Credentials.Contains(input.Filter_HasThisCredential))
                .WhereIf(credFilter != null, e => e.Credentials.Any(credFilter))
                .WhereIf(_assignSelectedItems && input.Filter_Assigned == AssignedType.Assigned, e => input.SelectedItems.Contains(e.Id))
                .WhereIf(_assignSelectedItems && input.Filter_Assigned == AssignedType.Unassigned, e => !input.SelectedItems.Contains(e.Id))
                .WhereIf(input.RegionId != null && input.RegionId == -1, p => p.Id == input.RegionId)
                .WhereIf(assignedRegionId > 0 && isAdmin == false, k => k.NodeId == assignedRegionId);
                ;

            return filteredCardHolders;
        }

        public async Task<PagedResultDto<CardHolderForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var filteredCardHolders = await GetAllQuery(input);
            var pagedAndFilteredCardHolders = filteredCardHolders
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname, id asc" : input.Sorting)
                .PageBy(input);

            var totalCount = await filteredCardHolders.CountAsync();

            var result = await pagedAndFilteredCardHolders.ToListAsync();
            await EnrichWithCustomFieldsInfoAsync(result);

            return new PagedResultDto<CardHolderForViewDto>(
                totalCount,
                result
            );
        }

        [HttpPost]
        public async Task<FileDto> ExportCardholdersToCsv(ExportCardHoldersToCsvInput input)
        {

            Boolean CheckImport = false;
            if (input.ImportedState == 1)
                CheckImport = true;

            //Log failures, validations for imports otherwise just export the current filter
            if (CheckImport == false)
            {
                var filteredCardHolders = await GetAllQuery(input);

                var cardholderListDtos = await filteredCardHolders
                   .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting)
                   .AsNoTracking()
                   .ToListAsync();

                await EnrichWithCustomFieldsInfoAsync(cardholderListDtos);
                return _cardHoldersCsvExporter.ExportCardHoldersToCsv(cardholderListDtos);
            }
            else
            {
                if (_importedCardholderLog == GlobalConstants.OkMessage)
                {
                    _importedCardholderLog = "";
                }

                return _cardHoldersCsvExporter.ExportVehiclesLogFileToCsv(_importedCardholderLog);
            }

        }

        public Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            return UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }


        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            var query = await GetAllQuery(new GetAllWmsCommonsInput());

            var totalCount = await query.CountAsync();

            return totalCount;
        }

        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetAllWmsCommonsInput;

            var filteredCardHolders = await GetAllQuery(input);
            var query = filteredCardHolders
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname asc" : input.Sorting);

            var pagedQuery = query.PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 });
            var ids = await pagedQuery.Select(x => x.Id).ToListAsync();
            return ids.ToList();
        }


        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            switch (checkDeviceType)
            {
                case DeviceType.CardHolder:
                    return GetSelectedItemsQuery<CardHolder>(_cardHolderRepository);

                case DeviceType.Region: 
                    return GetSelectedRegionItemsQuery();

                default:
                    return null;
            }
        }


        /// <summary>
        /// The cardholders have been pre-selected by the user on the client.
        /// Save the selection in a table for use in the background job
        /// </summary> 
        public async Task DeleteSelectedItems()
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackground, CancellationToken.None);
            };

            await PrepareSelectedList(DeviceType.CardHolder);
        }

        private async Task ProcessBatchDeleteBackground()
        {
            //Create a new context so we can await and then update on the background thread
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {

                var list = await db.CustomMaps.Where(x => (int)x.MapType == (int)CustomMapType.CardHoldersDetails && x.PrimaryId == _userId).Select(x => x.ItemId).ToListAsync();
                var mapList = new List<int>();


                foreach (var id in list)
                {
                    var cardholder = await db.CardHolders.FirstOrDefaultAsync(x => x.Id == id);

                    if (cardholder != null)
                    {
                        //segregating bulk and single delete such that audit log is added for every deletion
                        cardholder.IsDeleted = true;
                        cardholder.DeleterUserId = _userId;

                        await db.Database.ExecuteSqlInterpolatedAsync($"update UmsCredential set IsDeleted = 1, DeleterUserId = {_userId} where CardHolderId = {id}");
                        await db.Database.ExecuteSqlInterpolatedAsync($"update UmsMELLALIOMap set IsDeleted = 1, LastModifierUserId = {_userId} where PrimaryId = {id} and MapType = {(int)MELLALIOMapType.CardHolderMELLALIO}");

                        await RaiseEventAsync(DbActionType.Deleted, id, CardHolderAuditHelper.BuildCardholderName(cardholder), cardholder.RegionId);

                        await CardHolderServiceClient.DeleteUserRequestAsync(id);
                    }

                    mapList.Add(id);

                    //Save 10 at a time in case we get detached objects
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();
                        await db.SaveChangesAsync();
                    }

                }
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)CustomMapType.CardHoldersDetails}");
                await db.SaveChangesAsync();
            }

        }


        private async Task<bool> RaiseEventAsync(DbActionType dbActionType, int id, string name, int? regionId)
        {
            string deviceUid = UidHelper.BuildDeviceUid(DeviceType.CardHolder, 0, id);
            EventCosInfo eventData = new()
            {
                DeviceUid = deviceUid,
                RegionId = regionId,
                ParentUid = name,
                OperatorId = _userId,
                TenantId = _tenantId,
                EventCode = EventCode.OperatorDatabaseEvent,
                EventInfoData = new() { ControllerInfo = dbActionType.ToString() }
            };

            return await EventServiceClient.RaiseOperatorDbEventAsync(eventData);
        }


        [HttpPost]
        public async Task InitialiseList(InitListDto initListDto)
        {
            if (initListDto.DeviceType == DeviceType.CardHolderRegion)
                await InitialiseRegionList(initListDto);

            else if (initListDto.DeviceType == DeviceType.ControllerAccessGroup || initListDto.DeviceType == DeviceType.UnifiedAccessGroup)
                await InitialiseAccessGroupList(initListDto);

            else if (initListDto.DeviceType == DeviceType.Credential)
                await InitialiseCredentialList(initListDto);

            else throw new NotSupportedException();
        }

        private async Task InitialiseCredentialList(InitListDto initListDto)
        {
            await _listAppService.InitialiseAssignedList(initListDto);

            await _unitOfWorkManager.Current.SaveChangesAsync();

            var listItems = await _credentialRepository.GetAll()
                .Where(cred => cred.CardHolderId == initListDto.RecordId)
                .Select(cred => new ListItem()
                {
                    Id = cred.Id,
                    Checked = true
                })
                .ToListAsync();

            var updateSelectionDto = new ListSelectionDto()
            {
                ListItems = listItems
            };
        }

        private async Task InitialiseAccessGroupList(InitListDto initListDto)
        {
            var idArr = initListDto.RecordIds.Split(":");
            var cardholderId = Int32.Parse(idArr[0]);
            if (idArr.Length > 1)
                _uagId = Int32.Parse(idArr[1]);

            await _listAppService.InitialiseAssignedList(initListDto);

            await _unitOfWorkManager.Current.SaveChangesAsync();

            if (initListDto.DeviceType == DeviceType.ControllerAccessGroup) {

                var ids = await _mellalioMapRepository.GetAll()
                        .Where(map => map.MapType == MELLALIOMapType.CardHolderMELLALIO && map.PrimaryId == cardholderId && map.ItemId > 0)
                        .Select(map => map.ItemId)
                        .ToListAsync();

                //Get checked for cags on the current cardholder
                var listItems = _deviceRepository.GetAll()
                    .Where(c => ids.Contains(c.Id))
                    .Select(c => new ListItem()
                    {
                        Id = c.Id,
                        Checked = true
                    })
                    .ToList();

                var updateSelectionDto = new ListSelectionDto()
                {
                    ListItems = listItems
                };
                await _listAppService.UpdateSelection(updateSelectionDto);
                //Unchecked for CAGs on the current cardholder
                var unchecked_cags = _mellalioRepository.GetAll()
                    .Where(x => listItems.Where(p => p.Id == x.Id).FirstOrDefault() == null)
                    .Select(x => new ListItem()
                    {
                        Id = x.Id,
                        Checked = false
                    })
                    .ToList();
                updateSelectionDto.ListItems = unchecked_cags;
                await _listAppService.UpdateSelection(updateSelectionDto);

                var deviceList = new List<ListItem>();

                //add the cags links for the UAG selection
                if (_uagId != null)
                {
                    var uag = await _uagRepository.SingleAsync(p => p.Id == _uagId);
                    if (uag.ElevatorAccessList != null)
                    {
                        var uagDeviceIds = uag.ElevatorAccessList.Split(',').Select(int.Parse).ToList();
                        deviceList = await _deviceRepository.GetAll().Where(p => uagDeviceIds.Contains(p.Id))
                                .Select(device => new ListItem
                                {
                                    Id = device.Id,
                                    Checked = true
                                })
                                .ToListAsync();
                    }
                }
                var updateDeviceSelectionDto = new ListSelectionDto()
                {
                    ListItems = deviceList
                };

                await _listAppService.UpdateSelection(updateDeviceSelectionDto);
            }
            if (initListDto.DeviceType == DeviceType.UnifiedAccessGroup)
            {

                //Get checked for users with unified access group.

                var uagIds = await _uagRepository.GetAll().Where(uag => uag.CardHolderId == cardholderId).AsNoTracking()
                    .Select(uag => uag.Id)
                    .ToListAsync();

                var listItems = await _uagRepository.GetAll().Where(obj => uagIds.Contains(obj.Id))
                    .Select(uag => new ListItem
                    {
                        Id = uag.Id,
                        Checked = true
                    })
                    .ToListAsync();

                var updateSelectionDto = new ListSelectionDto()
                {
                    ListItems = listItems
                };

                await _listAppService.UpdateSelection(updateSelectionDto);


                var uncheckedList = await _uagRepository.GetAll().Where(p => listItems.Where(q => q.Id == p.Id).FirstOrDefault() == null).AsNoTracking()
                                .Select(uncheckedRecord => new ListItem
                                {
                                    Id = uncheckedRecord.Id,
                                    Checked = false
                                })
                                .ToListAsync();
                updateSelectionDto.ListItems = uncheckedList;

                await _listAppService.UpdateSelection(updateSelectionDto);

            }

        }

        private async Task InitialiseRegionList(InitListDto initListDto)
        {
            await _listAppService.InitialiseAssignedList(initListDto);

            await _unitOfWorkManager.Current.SaveChangesAsync();

            var listItems = await _regionMapRepository.GetAll()
                .Where(map => map.MapType == RegionMapType.CardHolderRegion && map.PrimaryId == initListDto.RecordId)
                .Select(map => new ListItem()
                {
                    Id = map.RegionId,
                    Checked = true
                })
                .ToListAsync();

            var updateSelectionDto = new ListSelectionDto()
            {
                ListItems = listItems
            };

            await _listAppService.UpdateSelection(updateSelectionDto);
        }



        /// <summary>
        /// Alters the list of cags for the current cardholder, marking each as deleted or inserting as necessary.
        /// </summary>
        [HttpPost]
        public async Task UpdateAssignedAccessGroups(int? cardholderId, int? uagId)
        {
           
            _cardholderId = cardholderId.Value;
            _uagId = uagId;
            var PotentialSelectedCAGs = await GetSelectedMellalioListItems(DeviceType.ControllerAccessGroup);
            var PotentialSelectedDevices = await GetSelectedMellalioListItems(DeviceType.Controlleur);
            var deviceList = PotentialSelectedCAGs.SelectList.Union(PotentialSelectedDevices.SelectList).ToList();

            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessAssignedCAGsBackground, CancellationToken.None);
            };

            await PrepareSelectedList(DeviceType.ControllerAccessGroup, cardholderId.ToString(), deviceList);
           
        }

        private async Task ProcessAssignedCAGsBackground()
        {
            await EnsureSelectedDeviceConfigs();

            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var count = await _cardHolderRepository.CountAsync(p => p.Id == _cardholderId);
                if (count == 0)
                {
                    return;
                }
                var cardholder = await db.CardHolders.SingleAsync(card => card.Id == _cardholderId);
                var newUAGId = await db.UnifiedAccessGroups
                    .Where(uag => uag.Id == _uagId)
                    .Select(mellalio => (int?)mellalio.Id)
                    .FirstOrDefaultAsync();

                if (newUAGId == 0)
                    newUAGId = null;

                if (cardholder.UAGId != newUAGId)
                {
                    cardholder.UAGId = newUAGId;
                    await _unitOfWorkManager.Current.SaveChangesAsync();

                    if (newUAGId == null)
                        await BuildDeletePacketsForUagRemoved(_cardholderId);
                    else
                        await BuildDeletePacketsForUagChanged(_cardholderId, newUAGId.Value);

                }
               

                //Get existing links between cardholders and CAGs for the current cardholder
                var query = _mellalioMapRepository.GetAll()
                        .Where(mellalio => mellalio.PrimaryId == _cardholderId
                         && mellalio.ItemId > 0)
                         .AsNoTracking()
                        .Select(mellalio => mellalio.ItemId);


                //Get checked CAGS
                var itemQuery = db.ListItems.Where(p => p.UserId == GetCurrentUser().Id && p.ItemChecked)
                    .Select(mellalio => mellalio.ItemId);

                //Credentials must belong to a MELLALIO... but only if our site is timezone agnostic
                if (!_unitOfWorkManager.Current.IsFilterEnabled(AbpDataFilters.Tenant)
                        && (!IsApps || _unitOfWorkManager.Current.GetTenantId() == TenantConsts.MainTenantId))
                {
                    if (!await query.ContainsAsync(_defaultMellalioId))
                    {
                        await base.AddToListingAsync(DeviceType.ControllerAccessGroup, _defaultMellalioId);
                    }
                }

                var newIds = await itemQuery.Except(query) //In old ListItem table but not the new MELLALIOMaps (new record)
                    .ToListAsync();

                var deletedIds = await query.Except(itemQuery) //In MELLALIOMap but not ListItem
                    .ToListAsync();

                //Inserts the new records
                foreach (var newId in newIds)
                {
                    var pair = new MELLALIOMap
                    {
                        MapType = MELLALIOMapType.CardHolderMELLALIO,
                        PrimaryId = _cardholderId,               //CardHolderId
                        ItemId = newId,                //MELLALIO Id
                    };


                    await _mellalioMapRepository.InsertAsync(pair);
                }

                //Deletes existing record in MELLALIOMap
                foreach (var mellalioId in deletedIds)
                {
                    var cagsToDelete = await (from mellalio in _mellalioMapRepository.GetAll()
                                             where mellalio.PrimaryId == _cardholderId  && mellalio.ItemId == mellalioId
                                             select mellalio).ToListAsync();
                    foreach (var mellalio in cagsToDelete)
                    {
                        await _mellalioMapRepository.DeleteAsync(mellalio);
                    }
                }

                await ClearInProgessList(db);

                await db.SaveChangesAsync();

            }
        }



        public Task<PagedResultDto<MELLALIOForViewDto>> GetAllCags(GetAllWmsCommonsInput input)
        {
            return CommonGetAllCags(input);
        }

        /// <summary>
        /// Removes a Unified Access Group from the passed Cardholder Id record.
        /// </summary>
        public async Task UnlinkUAGList(int cardholderId)
        {
            _userId = (int)GetCurrentUser().Id;
            var customMap  = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == CustomMapType.UAGDetails && x.PrimaryId == _userId);
            if(customMap != null)
            {
                customMap.ItemId = 124;
                customMap.Number = cardholderId;
            }  
        }

        public async Task<PagedResultDto<CredentialForViewDto>> GetAllCredentails(GetCredentialInput input)
        {
            var credentials = _credentialRepository
                .GetAll()
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(x => x.CardHolderId == input.Id)
                .Select(cred => new CredentialForViewDto
                {
                    Id = cred.Id,
                    Credentialtypeid = cred.CredentialGroupId,
                    Credentials = cred.Credential,
                    Visitorpass = cred.IsVisitor == true,
                    Active = cred.Isenabled == true,
                    Expires = cred.Expires == true,
                    Startdatenullable = cred.Startdatenullable,
                    Expirydatenullable = cred.Expirydatenullable,
                    Activationnullable = cred.Activationnullable,
                    Defaultclientid = cred.Defaultclientid,
                    Defaultcreator = cred.Defaultcreatorid,
                    DefaultcreatorFmt3 = cred.DefaultcreatorFmt,
                    Password = cred.Password,
                    Padbits = cred.Padbits,
                    Issuecode = cred.Issuecode,
                    Lastmodified = cred.Lastmodified,
                    Fee = cred.Fee,
                    Status = cred.Status,
                    StatusFmt = cred.Status == CredentialStatus.Processing ? "Processing" : "Idle",
                    Facilitytype = cred.Credentialtype,
                    Cardnumber = cred.Cardnumber,
                    Fc = cred.Fc,
                    Defaulttenant = cred.Tenant,
                    Maxvelocity = cred.Maxvelocity,
                    PinCode1 = cred.PinCode1,
                    PinCode2 = cred.PinCode2,
                });

            var totalCount = await credentials.CountAsync();
            var items = await credentials.ToListAsync();
            foreach (var item in items)
            {
                item.Pin = int.TryParse(item.Password, out var pin) ? pin : null;
            }

            return new PagedResultDto<CredentialForViewDto>(
                totalCount,
                items);
        }

        private void SetupCardholderUpdate(CardHolderEdit cardHolderDto)
        {
            //When setting UAG to none, the value comes from the drop down and will be -1
            if (cardHolderDto.UAGId != null && cardHolderDto.UAGId <= 0)
            {
                cardHolderDto.UAGId = null;
            }

            _userDeletePacket = new List<UserPacket>();
        }

        public async Task<int> CreateOrEdit(CreateOrEditCardHolderDto input)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_cardHolderAuditHelper != null)
                {
                    await _cardHolderAuditHelper.SendAuditLog();
                }
                if (!_userConfigs.IsNullOrEmpty())
                {
                    await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_userConfigs);
                }
            };

            SetupCardholderUpdate(input.CardHolderDto);

            if (input.CardHolderDto.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            _userConfigs = new List<SendConfigMsg>();

            if (!_userDeletePacket.IsNullOrEmpty())
            {
                foreach (var user in _userDeletePacket)
                {
                    if (user.UserNo > 0)
                    {
                        _userConfigs.Add(new() { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.TimeSchedule, user.ControllerId, user.UserNo.Value), ConfigCommand = ConfigCommand.DeleteUser, ConfigData = JsonSerializer.Serialize(user) });
                    }
                }
            }

            if (_cardholderId > 0)
            {
                //Commit changes to database
                await _unitOfWorkManager.Current.SaveChangesAsync();

                await PrepartCarholderUserPackets();
            }

            return input.CardHolderDto.Id.Value;
        }

        private async Task PrepartCarholderUserPackets()
        {
            var userPackets = await GetUserPacketsForCardholder(_cardholderId)
                .ToListAsync();

            foreach (var user in userPackets)
            {
                if (user.UserNo == 0 || user.UserNo == null)
                {
                    if (user.Status == CredentialStatus.Idle)
                    {
                        user.UserNo = await GetNextAvailableUserNumber(_userNumberRepository, user);
                        await _unitOfWorkManager.Current.SaveChangesAsync();
                    }
                }

                if (user.UserNo > 0)
                {
                    _userConfigs.Add(new() { DeviceUid = UidHelper.BuildDeviceUid(DeviceType.TimeSchedule, user.ControllerId, user.UserNo!.Value), ConfigCommand = ConfigCommand.AddUser, ConfigData = JsonSerializer.Serialize(user) });
                }
            }
        }


        private async Task BuildDeletePacketsForUagRemoved(int cardHolderId)
        {
            //Only removed users have the Id set. At this point we can't use the Id to determine who has been deleted, so we just delete users without a user number
            var removedUsers = await GetUserPacketsForCardholder(cardHolderId)
                .Where(user => user.UserNo != null)
                .ToListAsync();

            _userDeletePacket.AddRange(removedUsers);

        }

        private async Task BuildDeletePacketsForUagChanged(int cardHolderId, int newUagId)
        {
          

            var newUagUsers = await _uagRepository.GetAll()
                                        .Where(x => x.Id == _uagId)
                                        .Include(x => x.SelectedUsers).Include("SelectedUsers.Credential")
                                        .Include("SelectedUsers.CardHolder")
                                        .Select(user => new UserPacket()
                                        {
                                            Id = user.Id,
                                            RecordID = user.Id,
                                            ControllerAccessGroups = GetMellalioJsonString(user.CardHolderId, user.Id),
                                            DeviceType = !string.IsNullOrWhiteSpace(user.ElevatorAccessList) ? DeviceType.ControllerAccessGroup : DeviceType.UnifiedAccessGroup
                                        })
                                        .ToListAsync();

            var uagUsersJson = JsonSerializer.Serialize(newUagUsers);
            var newUagControllerCags = new List<UserPacket>();
            //Filter out Regions that don't have a controller list in the Region Access Group (so we don't delete the entire controller)
            if (!string.IsNullOrWhiteSpace(uagUsersJson))
            {
                  foreach(var uag in newUagUsers)
                  {
                    if(uag.DeviceType == DeviceType.UnifiedAccessGroup)
                    {
                      newUagControllerCags.AddRange(JsonUtil.DeserializeToList<UserPacket>(uag.ControllerAccessGroups));
                    }
                  }
            }
            var removedUsers = await GetUserPacketsForCardholder(cardHolderId)
                .Where(card => newUagControllerCags.All(user => user.RegionId != card.RegionId))
                              .Where(user => user.UserNo != null)
                              .ToListAsync();
            _userDeletePacket.AddRange(removedUsers);
        }
    }


}
