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
        private readonly ICustomFieldsAppService _customFieldAppService;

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
            ILordavoAppNotifier appNotifier,
            ICustomFieldsAppService customFieldAppService)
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
            _customFieldAppService = customFieldAppService;
        }

        private async Task<IQueryable<CardHolderForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            var userPermissionInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var isAdmin = userPermissionInfo.FullAccess;
            var assignedRegionId = 0;

            if (!isAdmin)
            {
                var regIds = userPermissionInfo.RegionIds.ToList();
                if (regIds == null || regIds.Count == 0)
                {
                    assignedRegionId = -1;
                }
                else
                {
                    assignedRegionId = regIds[0];
                }
            }

            var query = from o in _cardHolderRepository.GetAll().AsNoTracking()
                        select new CardHolderForViewDto
                        {
                            Id = o.Id,
                            FirstName = o.FirstName,
                            LastName = o.LastName,
                            Email = o.Email,
                            EmployeeId = o.EmployeeId,
                            DepartmentId = o.DepartmentId ?? 0,
                            DepartmentName = o.Department.Name,
                            PersonType = o.PersonType,
                            UAGId = o.UAGId,
                            RegionId = o.RegionId,
                            Remarks = o.Remarks,
                            InactivityExempted = o.InactivityExempted,
                            LastModified = o.LastModificationTime ?? o.CreationTime,
                        };

            var filteredCardHolders = query
                .WhereIf(!String.IsNullOrEmpty(input.Filter),
                    e => e.FirstName.ToLower().Contains(input.Filter.ToLower())
                    || e.LastName.ToLower().Contains(input.Filter.ToLower())
                    || e.Email.ToLower().Contains(input.Filter.ToLower())
                    || e.EmployeeId.Contains(input.Filter))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Firstname),
                    e => e.FirstName.ToLower().Contains(input.Filter_Firstname.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Lastname),
                    e => e.LastName.ToLower().Contains(input.Filter_Lastname.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Email),
                    e => e.Email.ToLower().Contains(input.Filter_Email.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_Employeenumber),
                    e => e.EmployeeId.Contains(input.Filter_Employeenumber))
                .WhereIf(input.RegionId.HasValue, e => input.RegionId == e.RegionId)
                .WhereIf(!String.IsNullOrEmpty(input.Filter_LastName),
                    e => e.LastName.ToLower().ToLower().Contains(input.Filter_LastName.ToLower()))
                .WhereIf(!String.IsNullOrEmpty(input.Filter_FirstName),
                    e => e.FirstName.ToLower().ToLower().Contains(input.Filter_FirstName.ToLower()))
                .WhereIf(input.RegionId != null && input.RegionId == -1, p => p.Id == input.RegionId)
                .WhereIf(assignedRegionId > 0 && isAdmin == false, k => k.RegionId == assignedRegionId);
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

#if false // repeat of GetCardHoldersToCsv in WmsCardHoldersAppService.CsvExport.cs (the copy built, which reads the fields ExportCardHoldersToCsvInput has); the import log goes out from ImportCardholderNamesFromCvs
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
#endif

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
                case DeviceType.CardHolderRegion:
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
                        await db.Database.ExecuteSqlInterpolatedAsync($"update UmsMELLALIOMap set IsDeleted = 1, LastModifierUserId = {_userId} where PrimaryId = {id} and MapType = {(int)MELLALIOMapType.Cardholder}");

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

            await _listAppService.UpdateSelection(updateSelectionDto);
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
                        .Where(map => map.MapType == MELLALIOMapType.Cardholder && map.PrimaryId == cardholderId && map.MELLALIOId > 0)
                        .Select(map => map.MELLALIOId)
                        .ToListAsync();

                //Get checked for cags on the current cardholder
                var listItems = _mellalioRepository.GetAll()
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
                    .Where(x => !ids.Contains(x.Id))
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
                    deviceList = await _mellalioMapRepository.GetAll().Where(p => p.MapType == MELLALIOMapType.UAG && p.PrimaryId == _uagId)
                            .Select(map => new ListItem
                            {
                                Id = map.MELLALIOId,
                                Checked = true
                            })
                            .ToListAsync();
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

                var uagIds = await _cardHolderRepository.GetAll().Where(ch => ch.Id == cardholderId && ch.UAGId != null).AsNoTracking()
                    .Select(ch => ch.UAGId.Value)
                    .ToListAsync();

                var listItems = await _uagRepository.GetAll().Where(uag => uagIds.Contains(uag.Id))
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


                var uncheckedList = await _uagRepository.GetAll().Where(p => !uagIds.Contains(p.Id)).AsNoTracking()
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
                .Where(map => map.MapType == RegionMapType.CardHolder && map.PrimaryId == initListDto.RecordId)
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
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            var deviceList = await _listAppService.GetSelectedList();

            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                // The request's unit of work does not flow into the background, which outlives it.
                Task<Task> background;
                using (ExecutionContext.SuppressFlow())
                    background = Task.Factory.StartNew(ProcessAssignedCAGsBackground, CancellationToken.None);
                await background;
            };

            await _listAppService.StartExecute(deviceList);
           
        }

        private async Task ProcessAssignedCAGsBackground()
        {
            // The delete packets are read through the repositories, in a session and unit of work of their own.
            using var session = AbpSession.Use(_tenantId, _userId);
            using var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.Suppress);
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var count = await db.CardHolders.CountAsync(p => p.Id == _cardholderId);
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

                _userDeletePacket = new List<UserPacket>();
                if (cardholder.UAGId != newUAGId)
                {
                    // The delete packets are read while the card holder is still in its old UAG.
                    if (newUAGId == null)
                        await BuildDeletePacketsForUagRemoved(_cardholderId);
                    else
                        await AddUserDeletePacketsForUag(newUAGId.Value, _cardholderId);

                    cardholder.UAGId = newUAGId;
                    await db.SaveChangesAsync();
                }
               

                //Get existing links between cardholders and CAGs for the current cardholder
                var query = db.MELLALIOMaps
                        .Where(mellalio => mellalio.MapType == MELLALIOMapType.Cardholder && mellalio.PrimaryId == _cardholderId
                         && mellalio.MELLALIOId > 0)
                         .AsNoTracking()
                        .Select(mellalio => mellalio.MELLALIOId);


                //Get checked CAGS
                var itemQuery = db.CustomMaps.Where(p => p.MapType == MappingType.InprogressPanelList && p.PrimaryId == _userId)
                    .Select(mellalio => mellalio.ItemId);

                var newIds = await itemQuery.Except(query) //In old ListItem table but not the new MELLALIOMaps (new record)
                    .ToListAsync();

                var deletedIds = await query.Except(itemQuery) //In MELLALIOMap but not ListItem
                    .ToListAsync();

                //Inserts the new records
                foreach (var newId in newIds)
                {
                    var pair = new MELLALIOMap
                    {
                        MapType = MELLALIOMapType.Cardholder,
                        PrimaryId = _cardholderId,               //CardHolderId
                        MELLALIOId = newId,                //MELLALIO Id
                        TenantId = cardholder.TenantId,
                    };


                    db.MELLALIOMaps.Add(pair);
                }

                //Deletes existing record in MELLALIOMap
                foreach (var mellalioId in deletedIds)
                {
                    var cagsToDelete = await (from mellalio in db.MELLALIOMaps
                                             where mellalio.MapType == MELLALIOMapType.Cardholder && mellalio.PrimaryId == _cardholderId  && mellalio.MELLALIOId == mellalioId
                                             select mellalio).ToListAsync();
                    foreach (var mellalio in cagsToDelete)
                    {
                        db.MELLALIOMaps.Remove(mellalio);
                    }
                }

                await ClearInProgessList(db);

                await db.SaveChangesAsync();

                // As AddSpecificCardholderToPAUserGroup: the deletes go first, then the card holder's users as they now are.
                var configs = _userDeletePacket.Where(user => user.UserNo > 0)
                    .Select(user => BuildUserConfig(user, ConfigCommand.DeleteUser)).ToList();
                if (configs.Count > 0)
                {
                    configs.AddRange((await GetUserPacketsForCardholder(_cardholderId).Where(user => user.UserNo > 0).ToListAsync())
                        .Select(user => BuildUserConfig(user, ConfigCommand.AddUser)));
                    await PanelCommsServiceClient.SendMultipleConfigRequestAsync(configs);
                }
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
                .AsNoTracking()
                .Where(x => x.CardHolderId == input.CardholderId)
                .Select(cred => new CredentialForViewDto
                {
                    Id = cred.Id,
                    Name = cred.Name,
                    CardHolderId = cred.CardHolderId,
                    CredentialGroupId = cred.CredentialGroupId,
                    CredGroupName = cred.CredentialGroup.Name,
                    SiteCode = cred.SiteCode,
                    RawData = cred.RawData,
                    Status = cred.Status,
                    StartDate = cred.StartDate,
                    EndDate = cred.EndDate,
                    LastModified = cred.LastModificationTime ?? cred.CreationTime,
                });

            var totalCount = await credentials.CountAsync();
            var items = await credentials.ToListAsync();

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
          

            var newUagUsers = await _cardHolderRepository.GetAll()
                                        .Where(x => x.UAGId == _uagId)
                                        .Include(x => x.Credentials)
                                        .Select(user => new
                                        {
                                            Id = user.Id,
                                            RecordID = user.Id,
                                            ControllerAccessGroups = GetMellalioJsonString(user.Id, user.UAGId.Value),
                                            DeviceType = _mellalioMapRepository.GetAll().Any(map => map.MapType == MELLALIOMapType.UAG && map.PrimaryId == user.UAGId && map.MELLALIO.FloorGroupNo > 0) ? DeviceType.ControllerAccessGroup : DeviceType.UnifiedAccessGroup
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
                      newUagControllerCags.AddRange(JsonSerializer.Deserialize<List<UserPacket>>(uag.ControllerAccessGroups));
                    }
                  }
            }
            var removedUsers = await GetUserPacketsForCardholder(cardHolderId)
                .Where(card => !newUagControllerCags.Select(user => user.ControllerId).Contains(card.ControllerId))
                              .Where(user => user.UserNo != null)
                              .ToListAsync();
            _userDeletePacket.AddRange(removedUsers);
        }
    }


}
