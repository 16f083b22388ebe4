/*
 * Serves the cardholder pages. It builds filtered, sorted and paged cardholder listings joined to
 * region, department, UAG, MELLALIO groups and credentials, and tracks selections through per-user
 * InProgess custom maps. Batch deletes and access group reassignment are hooked to the current
 * unit of work's Completed event, so they run only after the request commits, in a background task
 * with its own database context. CreateOrEdit and the UAG routines collect delete and insert user
 * packets in instance fields. The post-commit handlers turn those packets into panel config
 * messages, so the fields must be filled before the unit of work completes.
 */
using Abp.Domain.Entities.Auditing;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using quadavan.Entities.Dtos;
using Abp.Domain.Repositories;
using quadavan.Services;
using quadavan.ServiceCore.Shared;
using Microsoft.Extensions.Logging;
using quadavan.ServiceDistribution;
using Abp.UI;
using quadavan.ServiceCore.Messages;
using Abp.Domain.Uow;
using quadavan.Entities;
using Microsoft.AspNetCore.Mvc;
using quadavan.Auditing;
using Abp.Localization;
using NUglify.Helpers;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using System.Collections;
using System.Data;
using quadavan.EntityFrameworkCore;
using Abp;
using Abp.Collections.Extensions;
using System.Text.Json;
using quadavan.Authorization;

namespace quadavan.Entities
{
    [AbpAuthorize(
       AppPermissions.Pages_CardHolders,
       AppPermissions.Pages_Reports,
       AppPermissions.Pages_HistoryLogs
   )]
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
        /// <summary>
        /// Cardholder whose access groups are reassigned. UpdateAssignedAccessGroups sets it only
        /// for a positive id, and ProcessAssignedCAGsBackground reads it after commit. CreateOrEdit
        /// builds insert packets only while it is above zero; as an int field it starts at 0.
        /// </summary>
        private int _cardholderId;
        /// <summary>
        /// Requested UAG for the reassignment; null or 0 means the cardholder leaves its UAG.
        /// ProcessAssignedCAGsBackground compares it with the committed UagId to choose which
        /// delete packet builder runs. It copies the UAG's MELLALIO maps only when this value is
        /// above zero.
        /// </summary>
        private int? _uagId;
        /// <summary>
        /// When this holds a helper at commit time, the CreateOrEdit Completed handler sends its
        /// audit log; when it is null, no audit is sent.
        /// </summary>
        private CardHolderAuditHelper _cardHolderAuditHelper;
        /// <summary>
        /// Used to build the localized text of the limit exception thrown when an access group list
        /// is initialised.
        /// </summary>
        ILocalizationManager _localizationManager;
        private string _csvContent;
        private readonly ITempFileCacheManager _tempFileCacheManager;
        private const string _logFileName = "ImportedCardholders.csv";
        private string _importedCardholderLog;
        /// <summary>
        /// User packets to delete on the panels. SetupCardholderUpdate and
        /// ProcessAssignedCAGsBackground start it as a new list, and the two BuildDeletePackets
        /// methods fill it. Its entries become Delete config messages, placed ahead of any Insert
        /// messages.
        /// </summary>
        List<UserPacket> _userDeletePacket;
        /// <summary>
        /// Config messages that the CreateOrEdit handler sends in one batch after commit.
        /// BuildDeletePacketsForUagChanged appends to it directly, so it must be non-null before
        /// that method runs.
        /// </summary>
        List<SendConfigMsg> _userConfigs;
        private bool? _filterTrueFalse;
        private List<int> _hasChildrenList;
        private bool _assignSelectedItems;

        /// <summary>
        /// Dependencies arrive by constructor injection. The list service, MELLALIO repository,
        /// custom map repository and site repository go to the base constructor, and the rest are
        /// stored in fields. The queries and the post-commit background work below read those
        /// fields.
        /// </summary>
        public WmsCardHoldersAppService(
              IListAppService listAppService
            , ILogger<WmsCardHoldersAppService> logger
            , IServicePermissionManager servicePermissionManager
            , IUnitOfWorkManager unitOfWorkManager
            , IRepository<CustomMap> customMapRepository
            , IRepository<WmsCredential> credentialRepository
            , IRepository<Department> departmentRepository
            , IRepository<CardHolder> cardHolderRepository
            , IRepository<RegionMap> regionMapRepository
            , IRepository<Region> regionRepository
            , IRepository<Site> siteRepository
            , IRepository<ControllerAccessGroup> mellalioRepository
            , IRepository<MELLALIOMap> mellalioMapRepository
            , IRepository<Device> deviceRepository
            , IRepository<DeviceConfig> deviceConfigRepository
            , IRepository<CredentialGroup> credTypeRepository
            , IRepository<BlobData> blobDataRepository
            , IRepository<UserNumber> userNumberRepository
            , IRepository<UnifiedAccessGroup> uagRepository
            , IRepository<CustomField> customFieldRepository
            , IWmsRegionsAppService regionsAppService
            , IWmsUAGsAppService wmsUAGsAppService
            , ILocalizationManager localizationManager
            , ITempFileCacheManager tempFileCacheManager
            , IWmsCredentialsAppService credentialsAppService
            )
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
        }

        /// <summary>
        /// all operations to perform on Cardholder Table Data
        /// </summary>

        private async Task<IQueryable<CardHolderForViewDto>> GetAllQuery(GetAllWmsCommonsInput input)
        {
            // Selection state for DeviceType.Cardholder is prepared before the filter is touched.
            // The two where clauses below read the user's selection lists and InProgess maps when
            // the query finally executes.
            await PrepareSelectedList(DeviceType.Cardholder);
            await EnableAllFilter(input.Filter);; // before validate, so we have filter value

            // The filter is edited in a local copy and written back to input.Filter after
            // validation, so every Contains term and CheckHasChildren see the validated text.
            // globalSearch is true only for WildCard and CaseSensitive. Then the terms search for
            // the filter as typed; otherwise they search for its lowercase form. For example,
            // "Smith" is searched as "Smith" in a wildcard search and as "smith" in any other
            // filter type.
            var tempFilter = input.Filter;
            // simple checkbox is set for disabled cardholders, so overwrite filter to true
            globalSearch = input.FilterType is FilterType.WildCard or FilterType.CaseSensitive;
            // "Disabled" turns the filter into "True" before validation.
            if (input.SimpleFilter == "Disabled")
            {
                tempFilter = "True";
            }
            // ValidateSearch receives the filter by ref, so any rewrite it makes is what the
            // queries use once the value is copied back into input.Filter.
            ValidateSearch(ref tempFilter);

            input.Filter = tempFilter;

            IQueryable<CardHolderForViewDto> result;

            // Not executed on its own: it becomes a subquery, so the Contains check in the
            // in-progress query runs in the database. Each row's Number is the id of a cardholder
            // this user marked for the Cardholder item type. The in-progress query lists only
            // those cardholders and ignores the text filter. It applies the same site gate as the
            // other query, so a cardholder whose UagId matches no UAGCAG map for a UAG on the
            // current site is left out of both.
            var selectedInProgress = from prog in _customMapRepository.GetAll()
                                     where prog.MapType == MapType.InProgess
                                     where prog.ItemId == (int)DeviceType.Cardholder
                                     where prog.PrimaryId == _userId
                                     select prog.Number;

            // we need to use our functions not dynamic; so do two query, and then merge lists

            var queryInProgress = from cardholder in _cardHolderRepository.GetAll()
                                  join reg in _regionRepository.GetAll() on cardholder.RegionId equals reg.Id into regFilter
                                  from regionFilter in regFilter.DefaultIfEmpty()
                                  join dept in _departmentRepository.GetAll() on cardholder.DeptId equals dept.Id into deptGroup
                                  from deptFilter in deptGroup.DefaultIfEmpty()
                                  join uag in _uagRepository.GetAll() on cardholder.UagId equals uag.Id into uagGroup
                                  from uagFilter in uagGroup.DefaultIfEmpty()
                                  where (from mellalio in _mellalioRepository.GetAll()
                                         join map in _mellalioMapRepository.GetAll() on mellalio.Id equals map.MellalioId
                                         where (map.MapType == MapType.MELLALIOCardholder)
                                         where (from uag1 in _uagRepository.GetAll()
                                                join map1 in _mellalioMapRepository.GetAll() on uag1.Id equals map1.MellalioId
                                                where (map1.MapType == MapType.UAGCAG)
                                                where uag1.SiteId == _currentSiteId
                                                where map1.PrimaryId == cardholder.UagId
                                                where (from site in _siteRepository.GetAll()
                                                       join ten in _tenantRepository.GetAll() on site.TenantId equals ten.Id
                                                       where site.Id == _currentSiteId
                                                       select ten.MellalioInTransition).FirstOrDefault() == true ||
                                                _tenantService.HasDeviceAccess(map, mellalio)
                                                select uag1).Any()
                                         select mellalio).Any()
                                  where selectedInProgress.Contains(cardholder.Id)
                                  select new CardHolderForViewDto
                                  //return response from CardHolder table and filter with Mellalio relations
                                  {
                                      // Region, department and UAG are left joins through
                                      // DefaultIfEmpty, so a cardholder without a match still
                                      // appears, with an empty name string instead of null. Every
                                      // cardholder column is copied, and this projection must stay
                                      // identical to the one in the not-in-progress query because
                                      // the two are merged with Union.
                                      CardHolder = new CardHolderDto()
                                      {
                                          FirstName = cardholder.FirstName,
                                          LastName = cardholder.LastName,
                                          ExpirationDate = cardholder.ExpirationDate,
                                          IssueDate = cardholder.IssueDate,
                                          Enabled = cardholder.Enabled,
                                          Id = cardholder.Id,
                                          AlarmAreaId = cardholder.AlarmAreaId,
                                          FieldData1 = cardholder.FieldData1,
                                          FieldData2 = cardholder.FieldData2,
                                          FieldData3 = cardholder.FieldData3,
                                          FieldData4 = cardholder.FieldData4,
                                          AntiPassback = cardholder.AntiPassback,
                                          NoPassbackDelay = cardholder.NoPassbackDelay,
                                          RegionId = cardholder.RegionId,
                                          UagId = cardholder.UagId,
                                          DeptId = cardholder.DeptId,
                                          Category = cardholder.Category,
                                          IsArmingEnabled = cardholder.IsArmingEnabled,
                                          IsPinArmAllowed = cardholder.IsPinArmAllowed,
                                          ArmDisarmPriority = cardholder.ArmDisarmPriority,
                                          DefaultLanguage = cardholder.DefaultLanguage,
                                          IsAutoAddMELLALIO = cardholder.IsAutoAddMELLALIO,
                                          CredGroupNumber = cardholder.CredGroupNumber,
                                          MaxAuthenticationFactor = cardholder.MaxAuthenticationFactor,
                                          EachAuthFactor = cardholder.EachAuthFactor,
                                          IsMultiBadge = cardholder.IsMultiBadge,
                                          AuthFactorExpiration = cardholder.AuthFactorExpiration,
                                          RequireSchedule = cardholder.RequireSchedule,
                                          AccountingMode = cardholder.AccountingMode,
                                          MaxAccountingTime = cardholder.MaxAccountingTime,
                                          AccumAccountingTime = cardholder.AccumAccountingTime,
                                          IsLocalOnly = cardholder.IsLocalOnly,
                                      },
                                      RegionName = regionFilter == null ? "" : regionFilter.Name,
                                      DepartmentName = deptFilter == null ? "" : deptFilter.Title,
                                      UagName = uagFilter == null ? "": uagFilter.Title,
                                      Cags = (from mellalio in _mellalioRepository.GetAll()
                                              join map in _mellalioMapRepository.GetAll() on mellalio.Id equals map.MellalioId
                                              where (map.MapType == MapType.MELLALIOCardholder)
                                              where (from uag in _uagRepository.GetAll()
                                                     join map in _mellalioMapRepository.GetAll() on uag.Id equals map.MellalioId
                                                     where (map.MapType == MapType.UAGCAG)
                                                     where uag.SiteId == _currentSiteId
                                                     where map.PrimaryId == cardholder.UagId
                                                     where (from site in _siteRepository.GetAll()
                                                            join ten in _tenantRepository.GetAll() on site.TenantId equals ten.Id
                                                            where site.Id == _currentSiteId
                                                            select ten.MellalioInTransition).FirstOrDefault() == true ||
                                                     _tenantService.HasDeviceAccess(map, mellalio) 
                                                     select mellalio
                                                    ).Any()
                                              select new MELLALIOForViewDto()
                                              {
                                                  // The Cags list holds the cardholder's directly
                                                  // assigned MELLALIOCardholder maps. When UagId is
                                                  // non-zero, the CAGs of its UAG at the current site
                                                  // are added, and Distinct drops repeats.
                                                  Id = mellalio.Id,
                                                  Title = mellalio.Title,
                                                  DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder, cardholder.Id, mellalio.TenantId),
                                                  Description = mellalio.Description,
                                                  MellalioNumber = mellalio.MellalioNumber
                                              }).AppendIf(cardholder.UagId != 0, (from controllerAccessGroup in _mellalioRepository.GetAll()
                                                      join mellalioMap in _mellalioMapRepository.GetAll() on controllerAccessGroup.Id equals mellalioMap.MellalioId
                                                      where (mellalioMap.MapType == MapType.UAGCAG)
                                                      where mellalioMap.PrimaryId == cardholder.UagId
                                                      where controllerAccessGroup.SiteId == _currentSiteId
                                                      select new MELLALIOForViewDto()
                                                  {
                                                      // UAG-derived entries take the tenant for DeviceUid
                                                      // from the UAGCAG map row. They keep only MELLALIO
                                                      // records whose SiteId is the current site; id,
                                                      // title, description and number come from the
                                                      // MELLALIO record itself.
                                                      Id = controllerAccessGroup.Id,
                                                      Title = controllerAccessGroup.Title,
                                                      DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder, cardholder.Id, mellalioMap.TenantId),
                                                      Description = controllerAccessGroup.Description,
                                                      MellalioNumber = controllerAccessGroup.MellalioNumber
                                                  }).Distinct().ToList()),
                                      Credentials = _credentialRepository.GetAll().Where(c => cardholder.Id == c.CardHolderId).Select(c => new CredDto
                                      {
                                          Id = c.Id,
                                          CardNumber = c.CardNumber,
                                          FacilityCode = c.FacilityCode,
                                          CardType = c.CardType,
                                          UseExtNo = c.UseExtNo,
                                          VerifyCardNumber = c.VerifyCardNumber,
                                          VerifyFacilityCode = c.VerifyFacilityCode,
                                          PinCode = c.PinCode,
                                          StartDate = c.StartDate,
                                          EndDate = c.EndDate,
                                          UnlockUseLimit = c.UnlockUseLimit,
                                          ArmDisarmUseLimit = c.ArmDisarmUseLimit,
                                          ArmOnlyUseLimit = c.ArmOnlyUseLimit,
                                          UnlockUseCount = c.UnlockUseCount,
                                          ArmDisarmUseCount = c.ArmDisarmUseCount,
                                          ArmOnlyUseCount = c.ArmOnlyUseCount,
                                          IsLincUser = c.IsLincUser,
                                          LincAccountId = c.LincAccountId
                                      }).ToList(),
                                  };
            // The conditional operator binds looser than ||. When UsesLocality returns true, only
            // IsLocalOnly cardholders in selectedList match, and every other term below is
            // ignored. globalSearch is passed by ref, so that call may change it before the
            // Contains terms read it. When both sflags and zflags are blank, the flag term is true
            // for every row, so the text terms do not narrow the result. Flag tokens are matched
            // as substrings, including the spelling "memeber". The _filterTrueFalse term adds only
            // Enabled cardholders, and only when it is true; false or null adds nothing. The
            // second where keeps only cardholders whose UagId is the PrimaryId of a UAGCAG map for
            // a UAG on the current site, where the site's tenant has MellalioInTransition set or
            // HasDeviceAccess passes.
            var queryNotInProgress = from cardholder in _cardHolderRepository.GetAll()
                                  join reg in _regionRepository.GetAll() on cardholder.RegionId equals reg.Id into regFilter
                                  from regionFilter in regFilter.DefaultIfEmpty()
                                  join dept in _departmentRepository.GetAll() on cardholder.DeptId equals dept.Id into deptGroup
                                  from deptFilter in deptGroup.DefaultIfEmpty()
                                  join uag in _uagRepository.GetAll() on cardholder.UagId equals uag.Id into uagGroup
                                  from uagFilter in uagGroup.DefaultIfEmpty()
                                  where
                                      _localityFilterService.UsesLocality(input.Filter, ref globalSearch) ? cardholder.IsLocalOnly && selectedList.Contains(cardholder.Id) :
                                      (!String.IsNullOrWhiteSpace(sflags) && sflags.Contains("label") && assignedOnlyList.Contains(cardholder.Id)) ||
                                      (!String.IsNullOrWhiteSpace(sflags) && sflags.Contains("memeber") && membersOnlyList.Contains(cardholder.Id)) ||
                                       (!string.IsNullOrWhiteSpace(zflags) && zflags.Contains("label") && zonesOnlyList.Contains(cardholder.Id)) ||
                                       (((String.IsNullOrWhiteSpace(sflags) || !sflags.Contains("full")) || 
                                       (String.IsNullOrWhiteSpace(zflags) || !zflags.Contains("full"))) &&
                                       (sflags.Contains("checked") || zflags.Contains("checked")) && selectedInProgressList.Contains(cardholder.Id)) ||
                                        ((String.IsNullOrWhiteSpace(sflags) || sflags.Contains("checked") || sflags.Contains("memeber") || sflags.Contains("full")) &&
                                        (String.IsNullOrWhiteSpace(zflags) || zflags.Contains("checked") || zflags.Contains("label") || zflags.Contains("full"))) ||
                                       (string.IsNullOrWhiteSpace(cardholder.FieldData1) ? "" : cardholder.FieldData1).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (string.IsNullOrWhiteSpace(cardholder.FieldData2) ? "" : cardholder.FieldData2).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (string.IsNullOrWhiteSpace(cardholder.FieldData3) ? "" : cardholder.FieldData3).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (string.IsNullOrWhiteSpace(cardholder.FieldData4) ? "" : cardholder.FieldData4).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (string.IsNullOrWhiteSpace(cardholder.FirstName) ? "" : cardholder.FirstName).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (string.IsNullOrWhiteSpace(cardholder.LastName) ? "" : cardholder.LastName).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                                                ((regionFilter == null ? "" : regionFilter.Name) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       ((deptFilter == null ? "" : deptFilter.Title) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       ((deptFilter == null ? "" : deptFilter.Id.ToString()) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       ((uagFilter == null ? "" : uagFilter.Title) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       ((cardholder.Id.ToString()) ?? "").ToLower().Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       ((cardholder.AlarmAreaId.ToString()) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       ((_filterTrueFalse ?? false) && Convert.ToBoolean(cardholder.Enabled) == _filterTrueFalse) ||
                                         cardholder.FirstName.Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       cardholder.LastName.Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (regionFilter != null && regionFilter.Name != null && regionFilter.Name != string.Empty && regionFilter.Name.Contains(globalSearch ? input.Filter : input.Filter.ToLower())) ||
                                       (deptFilter != null && deptFilter.Title != null && deptFilter.Title != string.Empty && deptFilter.Title.Contains(globalSearch ? input.Filter : input.Filter.ToLower())) ||
                                       (deptFilter != null && deptFilter.Id != null && deptFilter.Id != 0 && deptFilter.Id.ToString().Contains(globalSearch ? input.Filter : input.Filter.ToLower())) ||
                                       (regionFilter != null && regionFilter.Id != null && regionFilter.Id != 0 && regionFilter.Id.ToString().Contains(globalSearch ? input.Filter : input.Filter.ToLower())) ||
                                       (uagFilter != null && uagFilter.Title != null && uagFilter.Title != string.Empty && uagFilter.Title.Contains(globalSearch ? input.Filter : input.Filter.ToLower())) ||
                                       cardholder.Id.ToString().Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (cardholder.AlarmAreaId.ToString()).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                       (_filterTrueFalse ?? false) && Convert.ToBoolean(cardholder.Enabled) == _filterTrueFalse ||
                                         cardholder.NoPassbackDelay == Convert.ToInt32(_filterCheckBox) ||

                                      (string.IsNullOrWhiteSpace(cardholder.FieldData1) ? "" : cardholder.FieldData1).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      (string.IsNullOrWhiteSpace(cardholder.FieldData2) ? "" : cardholder.FieldData2).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      (string.IsNullOrWhiteSpace(cardholder.FieldData3) ? "" : cardholder.FieldData3).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      (string.IsNullOrWhiteSpace(cardholder.FieldData4) ? "" : cardholder.FieldData4).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      (string.IsNullOrWhiteSpace(cardholder.FirstName) ? "" : cardholder.FirstName).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      (string.IsNullOrWhiteSpace(cardholder.LastName) ? "" : cardholder.LastName).Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      ((regionFilter == null ? "" : regionFilter.Name) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      ((deptFilter == null ? "" : deptFilter.Title) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      ((deptFilter == null ? "" : deptFilter.Id.ToString()) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      ((uagFilter == null ? "" : uagFilter.Title) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      ((cardholder.Id.ToString()) ?? "").ToLower().Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      ((cardholder.AlarmAreaId.ToString()) ?? "").Contains(globalSearch ? input.Filter : input.Filter.ToLower()) ||
                                      ((_filterTrueFalse ?? false) && Convert.ToBoolean(cardholder.Enabled) == _filterTrueFalse) ||
                                      cardholder.NoPassbackDelay == Convert.ToInt32(_filterCheckBox)

                                  where (from mellalio in _mellalioRepository.GetAll()
                                         join map in _mellalioMapRepository.GetAll() on mellalio.Id equals map.MellalioId
                                         where (map.MapType == MapType.MELLALIOCardholder)
                                         where (from uag in _uagRepository.GetAll()
                                                join map in _mellalioMapRepository.GetAll() on uag.Id equals map.MellalioId
                                                where (map.MapType == MapType.UAGCAG)
                                                where uag.SiteId == _currentSiteId
                                                where map.PrimaryId == cardholder.UagId
                                                where (from site in _siteRepository.GetAll()
                                                       join ten in _tenantRepository.GetAll() on site.TenantId equals ten.Id
                                                       where site.Id == _currentSiteId
                                                       select ten.MellalioInTransition).FirstOrDefault() == true ||
                                                _tenantService.HasDeviceAccess(map, mellalio)
                                                select uag
                                                ).Any()
                                         select mellalio
                                         ).Any()
                                  select new CardHolderForViewDto
                                  //return response from CardHolder table and filter with Mellalio relations
                                  {
                                      // Same projection as the in-progress query, field for field.
                                      // A column added to one must be added to the other, or the
                                      // Union below no longer combines two queries of the same
                                      // shape. The credential list here also carries each
                                      // credential's PinCode and use counters.
                                      CardHolder = new CardHolderDto()
                                      {
                                          FirstName = cardholder.FirstName,
                                          LastName = cardholder.LastName,
                                          ExpirationDate = cardholder.ExpirationDate,
                                          IssueDate = cardholder.IssueDate,
                                          Enabled = cardholder.Enabled,
                                          Id = cardholder.Id,
                                          AlarmAreaId = cardholder.AlarmAreaId,
                                          FieldData1 = cardholder.FieldData1,
                                          FieldData2 = cardholder.FieldData2,
                                          FieldData3 = cardholder.FieldData3,
                                          FieldData4 = cardholder.FieldData4,
                                          AntiPassback = cardholder.AntiPassback,
                                          NoPassbackDelay = cardholder.NoPassbackDelay,
                                          RegionId = cardholder.RegionId,
                                          UagId = cardholder.UagId,
                                          DeptId = cardholder.DeptId,
                                          Category = cardholder.Category,
                                          IsArmingEnabled = cardholder.IsArmingEnabled,
                                          IsPinArmAllowed = cardholder.IsPinArmAllowed,
                                          ArmDisarmPriority = cardholder.ArmDisarmPriority,
                                          DefaultLanguage = cardholder.DefaultLanguage,
                                          IsAutoAddMELLALIO = cardholder.IsAutoAddMELLALIO,
                                          CredGroupNumber = cardholder.CredGroupNumber,
                                          MaxAuthenticationFactor = cardholder.MaxAuthenticationFactor,
                                          EachAuthFactor = cardholder.EachAuthFactor,
                                          IsMultiBadge = cardholder.IsMultiBadge,
                                          AuthFactorExpiration = cardholder.AuthFactorExpiration,
                                          RequireSchedule = cardholder.RequireSchedule,
                                          AccountingMode = cardholder.AccountingMode,
                                          MaxAccountingTime = cardholder.MaxAccountingTime,
                                          AccumAccountingTime = cardholder.AccumAccountingTime,
                                          IsLocalOnly = cardholder.IsLocalOnly,
                                      },
                                      RegionName = regionFilter == null ? "" : regionFilter.Name,
                                      DepartmentName = deptFilter == null ? "" : deptFilter.Title,

                                      UagName = uagFilter == null ? "" : uagFilter.Title,
                                      Cags = (from mellalio in _mellalioRepository.GetAll()
                                              join map in _mellalioMapRepository.GetAll() on mellalio.Id equals map.MellalioId
                                              where (map.MapType == MapType.MELLALIOCardholder)
                                              where (from uag in _uagRepository.GetAll()
                                                     join map in _mellalioMapRepository.GetAll() on uag.Id equals map.MellalioId
                                                     where (map.MapType == MapType.UAGCAG)
                                                     where uag.SiteId == _currentSiteId
                                                     where map.PrimaryId == cardholder.UagId
                                                     where (from site in _siteRepository.GetAll()
                                                            join ten in _tenantRepository.GetAll() on site.TenantId equals ten.Id
                                                            where site.Id == _currentSiteId
                                                            select ten.MellalioInTransition).FirstOrDefault() == true ||
                                                     _tenantService.HasDeviceAccess(map, mellalio)
                                                     select mellalio
                                                    ).Any()
                                              select new MELLALIOForViewDto()
                                              {
                                                  Id = mellalio.Id,
                                                  Title = mellalio.Title,
                                                  DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder, cardholder.Id, mellalio.TenantId),
                                                  Description = mellalio.Description,
                                                  MellalioNumber = mellalio.MellalioNumber
                                              }).AppendIf(cardholder.UagId != 0, (from controllerAccessGroup in _mellalioRepository.GetAll()
                                                                                  join mellalioMap in _mellalioMapRepository.GetAll() on controllerAccessGroup.Id equals mellalioMap.MellalioId
                                                                                  where (mellalioMap.MapType == MapType.UAGCAG)
                                                                                  where mellalioMap.PrimaryId == cardholder.UagId
                                                                                  where controllerAccessGroup.SiteId == _currentSiteId
                                                                                  select new MELLALIOForViewDto()
                                                                                  {
                                                                                      // As in the in-progress projection, the UAG part is
                                                                                      // filtered to the current site and materialised with
                                                                                      // its own ToList inside the projection. DeviceUid
                                                                                      // pairs this cardholder's id with the UAGCAG map's
                                                                                      // tenant.
                                                                                      Id = controllerAccessGroup.Id,
                                                                                      Title = controllerAccessGroup.Title,
                                                                                      DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder, cardholder.Id, mellalioMap.TenantId),
                                                                                      Description = controllerAccessGroup.Description,
                                                                                      MellalioNumber = controllerAccessGroup.MellalioNumber
                                                                                  })
                                        .Distinct()
                                        .ToList()),
                                      Credentials = _credentialRepository.GetAll().Where(c => cardholder.Id == c.CardHolderId).Select(c => new CredDto
                                      {
                                          Id = c.Id,
                                          CardNumber = c.CardNumber,
                                          FacilityCode = c.FacilityCode,
                                          CardType = c.CardType,
                                          UseExtNo = c.UseExtNo,
                                          VerifyCardNumber = c.VerifyCardNumber,
                                          VerifyFacilityCode = c.VerifyFacilityCode,
                                          PinCode = c.PinCode,
                                          StartDate = c.StartDate,
                                          EndDate = c.EndDate,
                                          UnlockUseLimit = c.UnlockUseLimit,
                                          ArmDisarmUseLimit = c.ArmDisarmUseLimit,
                                          ArmOnlyUseLimit = c.ArmOnlyUseLimit,
                                          UnlockUseCount = c.UnlockUseCount,
                                          ArmDisarmUseCount = c.ArmDisarmUseCount,
                                          ArmOnlyUseCount = c.ArmOnlyUseCount,
                                          IsLincUser = c.IsLincUser,
                                          LincAccountId = c.LincAccountId
                                      }).ToList(),
                                  };

            // Union merges both queries into one IQueryable. Nothing runs until a caller pages,
            // counts or lists it, so the field values the expressions read, such as
            // _currentSiteId, the flags and the selection lists, are taken at that moment.
            result = System.Linq.Queryable.Union(queryInProgress, queryNotInProgress);
            
            // Runs with the validated filter text and with the filter type cast from
            // input.FilterType, after the query is composed and before it is returned.
            await CheckHasChildren((FilterType)input.FilterType, input.Filter);

            return result;
        }

        public async Task<PagedResultDto<CardHolderForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            // The query is composed once and used twice: once for the total and once for the page.
            var result = await GetAllQuery(input);
            
            // With no Sorting the order string is "lastname, id asc", applied through
            // System.Linq.Dynamic.Core. Otherwise the caller's string is used as given. PageBy
            // then applies SkipCount and MaxResultCount; for example, SkipCount 20 and
            // MaxResultCount 10 return matches 21 to 30.
            var pagedAndFilteredCardHolders = result
                 .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "lastname, id asc" : input.Sorting)
                 .PageBy(input);

            // CountAsync counts every match before paging, so the total and the page come from two
            // separate database round trips over the same query.
            var totalCount = await result.CountAsync();
            var cardholders = await pagedAndFilteredCardHolders.ToListAsync();

            return new PagedResultDto<CardHolderForViewDto>(
                totalCount,
                cardholders
            );
        }

        /// <summary>
        /// The second argument tells UpdateSelectAll whether a filter is active. A Filter that is
        /// null, empty or only spaces passes false, and any other text passes true.
        /// </summary>
        public Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            return UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        /// <summary>
        /// The count is taken with a fresh GetAllWmsCommonsInput whose members all hold their
        /// default values, so param does not narrow it.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            return await (await GetAllQuery(new GetAllWmsCommonsInput())).CountAsync(); ;
        }

        /// <summary>
        /// Used for bulk selection. param is cast with as, so it is expected to be a
        /// GetAllWmsCommonsInput; a different type leaves query null.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var query = param as GetAllWmsCommonsInput;

            // Ids come back in the caller's order, or by "lastname asc" when Sorting is empty.
            var result = (await GetAllQuery(query)).OrderBy(string.IsNullOrEmpty(query.Sorting) ? "lastname asc" : query.Sorting);
            // Whatever paging the caller sent, this takes the first 5000 matches from the start.
            // With 7200 matches, ids 1 to 5000 in sort order are returned and the rest are not.
            var subResult = result.PageBy(new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 }); ;

            var data = await subResult.ToListAsync();
            return data.Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Maps a selection type to the id query used for it. Cardholder selects from the
        /// cardholder repository, CardholderRegionSelection uses the region selection query, and
        /// every other type gets null, which callers must handle.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {
            if (checkDeviceType == DeviceType.Cardholder)
                return GetSelectedItemsQuery<CardHolder>(_cardHolderRepository);
            if (checkDeviceType == DeviceType.CardholderRegionSelection)
                return GetSelectedRegionItemsQuery();
            return null;
        }

        public async Task DeleteSelectedItems()
        {
            // The delete is deferred: the handler is attached to the current unit of work, so
            // ProcessBatchDeleteBackground starts only after this request commits and reads the
            // InProgess rows as committed. StartNew with an async delegate returns a Task<Task>.
            // Awaiting it waits only until the delegate hands back its inner task, so the handler
            // returns while deletion is still running.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackground);
            };
            await PrepareSelectedList(DeviceType.Cardholder);
        }

        private async Task ProcessBatchDeleteBackground()
        {
            // Runs after the request, so it opens its own DbContext instead of using the injected
            // repositories. _userId must still hold the requesting user's id when it runs, because
            // every filter and audit value below reads it.
            using var db = quadavanServiceDbContext.CreateDbContext();
            // Number of each cardholder InProgess row is taken as the cardholder id to delete.
            var data = await db.CustomMaps.Where(x => x.MapType == MapType.InProgess && x.PrimaryId == _userId && x.ItemId == (int)DeviceType.Cardholder).Select(x => (int)x.Number).ToListAsync();

            // Processed ids are collected, and their InProgess rows are cleared in batches of ten,
            // with a save after each batch. For 25 ids, batches are cleared after the 10th and the
            // 20th id. The final delete statement then removes the last five, together with every
            // other InProgess row of this user whatever its ItemId.
            var mapList = new List<int>();
            foreach (var id in data)
            {
                // An id whose cardholder is no longer found is not deleted, but it is still added
                // to mapList, so its InProgess row is cleared as well.
                var cardholder = await db.CardHolders.FirstOrDefaultAsync(x => x.Id == id);
                if (cardholder != null)
                {
                    // Soft delete: the cardholder is flagged through change tracking and written
                    // at the next SaveChangesAsync. Its credentials and MELLALIOCardholder maps
                    // are flagged at once by raw SQL against UmsCredential and UmsMELLALIOMap,
                    // outside the tracked changes. The interpolated values are sent as parameters.
                    cardholder.IsDeleted = true;
                    cardholder.DeleterUserId = _userId;

                    // delete credentials
                    await db.Database.ExecuteSqlInterpolatedAsync($"update UmsCredential set IsDeleted = 1, DeleterUserId = {_userId} where CardHolderId = {id}");
                    // delete CAGs
                    await db.Database.ExecuteSqlInterpolatedAsync($"update UmsMELLALIOMap set IsDeleted = 1, LastModifierUserId = {_userId} where PrimaryId = {id} and MapType = {(int)MapType.MELLALIOCardholder}");

                    // For each found cardholder, an operator database event and a delete user
                    // request go out right after flagging. Both are sent before the next batch
                    // save.
                    await RaiseEventAsync(DbActionType.Delete, id, CardHolderAuditHelper.BuildCardholderName(cardholder), cardholder.RegionId);
                    await CardHolderServiceClient.DeleteUserRequestAsync(id);
                }
                // Every processed id counts toward the batch, found or not, so a batch closes
                // after exactly ten ids.
                mapList.Add(id);
                if (mapList.Count == 10)
                {
                    await ClearInProgessList(db, mapList);
                    mapList.Clear();
                    await db.SaveChangesAsync();
                }
            }

            // delete marked as selected ids
            await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MapType.InProgess}");
            await db.SaveChangesAsync();
        }

        private async Task<bool> RaiseEventAsync(DbActionType dbActionType, int id, string name, int? regionId)
        {
            // DeviceUid is built from the Cardholder type, 0 and the cardholder id. The name
            // travels as ParentUid, and ControllerInfo holds the action's name, such as "Delete"
            // for DbActionType.Delete. The method returns whatever the event service reports.
            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Cardholder, 0, id);
            // tenant is not passed as parameter in MMS so setting to zero yielded no results when filtering by tenant since tenant is set in monitor service based on parenet id
            var cosEvent = new EventCosInfo() { DeviceUid = deviceUid, RegionId = regionId, ParentUid = name, OperatorId = _userId, TenantId = _tenantId, EventCode = EventCode.CredentialDbChange, EventInfoData = new() { ControllerInfo = dbActionType.ToString() } };

            return await EventServiceClient.RaiseOperatorDbEventAsync(cosEvent);
        }

        /// <summary>
        /// Each supported branch initialises the user's assigned list, saves it, and then marks the
        /// record's existing links as checked through UpdateSelection.
        /// </summary>
        [HttpPost]
        public async Task InitialiseList(InitListDto initListDto)
        {
            // Only CardholderRegion, MellalioSelection, UagMellalioSelection and CredentialsSelection are
            // handled; any other DeviceType throws NotImplementedException.
            if (initListDto.DeviceType == DeviceType.CardholderRegion)
            {
                await InitialiseRegionList(initListDto);
            }
            else if (initListDto.DeviceType == DeviceType.MellalioSelection || initListDto.DeviceType == DeviceType.UagMellalioSelection)
            {
                await InitialiseAccessGroupList(initListDto);

            }
            else if (initListDto.DeviceType == DeviceType.CredentialsSelection)
            {
                await InitialiseCredentialList(initListDto);
            }
            else throw new NotImplementedException();

        }

        /// <summary>
        /// The assigned list is initialised as sent and saved, so the in-progress rows exist before
        /// UpdateSelection reads them. Then every credential whose CardHolderId equals RecordId is
        /// submitted as a checked item.
        /// </summary>
        private async Task InitialiseCredentialList(InitListDto initListDto)
        {
            await _listAppService.InitialiseAssignedList(initListDto);
            await _unitOfWorkManager.Current.SaveChangesAsync(); // write in progress list

            var credentialit = await (from cred in _credentialRepository.GetAll().Where(cred => cred.CardHolderId == initListDto.RecordId)
                                      select new ListItem
                                      {
                                          Id = cred.Id,
                                          Checked = true
                                      })
                .ToListAsync();

            var listSelectionDto = new ListSelectionDto()
            {
                ListItems = credentialit,
            };
            await _listAppService.UpdateSelection(listSelectionDto);
        }

        /// <summary>
        /// CheckLimits runs first, with RecordId or 0. When it fails, a UserFriendlyException is
        /// thrown with the localized AccessGroupCardholder and LimitException texts joined by a
        /// space, and nothing is initialised or saved.
        /// </summary>
        private async Task InitialiseAccessGroupList(InitListDto initListDto)
        {
            if (!await CheckLimits(DeviceType.AccessGroupCardholder, initListDto.RecordId ?? 0))
                throw new UserFriendlyException(_localizationManager.GetString(quadavanConsts.LocalizationSourceName, "AccessGroupCardholder") + " " + _localizationManager.GetString(quadavanConsts.LocalizationSourceName, "LimitException"));

            // The list is always initialised as UagMellalioSelection, whether the caller sent
            // MellalioSelection or UagMellalioSelection.
            await _listAppService.InitialiseAssignedList(new InitListDto() { DeviceType = DeviceType.UagMellalioSelection, RecordId = initListDto.RecordId });
            await _unitOfWorkManager.Current.SaveChangesAsync(); // write in progress list

            // Only MELLALIOCardholder maps for _cardholderTenantId are listed, each marked checked.
            var cagit = await (from mellalio in _mellalioMapRepository.GetAll()
                               join mellalioRecords in _mellalioRepository.GetAll() on mellalio.MellalioId equals mellalioRecords.Id
                               where (mellalio.MapType == MapType.MELLALIOCardholder)
                               where mellalio.TenantId == _cardholderTenantId
                               where mellalio.PrimaryId == initListDto.RecordId
                               select new ListItem
                               {
                                   Id = mellalioRecords.Id,
                                   Checked = true
                               })
                .ToListAsync();

            // The ids are MELLALIO record ids, not map ids, so the selection matches the records
            // listed on the access group page.
            var listSelectionDto = new ListSelectionDto()
            {
                ListItems = cagit
            };

            await _listAppService.UpdateSelection(listSelectionDto);
        }

        /// <summary>
        /// Follows the credential pattern: the assigned list is initialised and saved first. Then
        /// every CardholderRegion map whose PrimaryId equals RecordId contributes its RegionId as a
        /// checked item.
        /// </summary>
        private async Task InitialiseRegionList(InitListDto initListDto)
        {
            await _listAppService.InitialiseAssignedList(initListDto);
            await _unitOfWorkManager.Current.SaveChangesAsync(); // write in progress list

            var regionit = await (from map in _regionMapRepository.GetAll()
                                  where (map.MapType == MapType.CardholderRegion)
                                  where map.PrimaryId == initListDto.RecordId
                                  select new ListItem
                                  {
                                      Id = map.RegionId,
                                      Checked = true
                                  })
                .ToListAsync();

            var listSelectionDto = new ListSelectionDto()
            {
                ListItems = regionit
            };
            // The region branch, like the credential branch, submits its list to UpdateSelection, so the
            // region's existing maps come back as checked items.
            await _listAppService.UpdateSelection(listSelectionDto);

        }

        /// <summary>
        /// Stores the ids, tenant and user in fields, so the post-commit handler can work after the
        /// request ends. A null or non-positive id leaves the matching field as it was; on a fresh
        /// instance that is 0 for _cardholderId and null for _uagId. A null _uagId is later handled
        /// as a removed UAG.
        /// </summary>
        [HttpPost]
        public async Task UpdateAssignedAccessGroups(int? cardholderId, int? uagId)
        {
            //updating server side 
            if (cardholderId > 0)
                _cardholderId = cardholderId.Value;
            if (uagId is > 0)
                _uagId = uagId.Value;

            // Captured now because the background work swaps in its own session through
            // AbpSession.Use and needs these values once the request is gone.
            _tenantId = AbpSession.TenantId;
            _userId = (int)GetCurrentUser().Id;

            // The work waits for commit, so it reads the cardholder's saved UagId rather than the
            // pending one. The request's unit of work does not flow into the background, which outlives it.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                Task<Task> background;
                // SuppressFlow returns a control object that the using block disposes right after
                // StartNew. Only this one task starts without the captured execution context, and
                // flow resumes for the rest of the handler.
                using (System.Threading.ExecutionContext.SuppressFlow())
                    background = Task.Factory.StartNew(ProcessAssignedCAGsBackground);
                // Awaiting the Task<Task> waits only until the delegate returns its inner task,
                // not until the reassignment finishes.
                await background;
            };
        }

        /// <summary>
        /// The order of steps matters. Delete packets are built from the cardholder's current user
        /// packets, then its direct MELLALIO maps are deleted and the UAG's MELLALIO set is
        /// inserted as new maps, and only then are insert packets built. For example, a saved UagId
        /// of 5 with a null _uagId builds removed packets, and 5 with 7 builds changed packets for
        /// UAG 7. 7 with 7 builds none.
        /// </summary>
        private async Task ProcessAssignedCAGsBackground()
        {
            // The repositories below are used in a session and unit of work of their own.
            using var session = AbpSession.Use(_tenantId, _userId);
            // Suppress keeps this unit of work out of any ambient transaction, and the session
            // scope gives the repositories the requesting tenant and user. The session, unit of
            // work and context are all disposed when the method returns.
            using var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.Suppress);
            using var db = quadavanServiceDbContext.CreateDbContext();

            // This selects the cardholder's direct MELLALIO maps that the tenant can reach, or all of
            // them when the site's tenant has MellalioInTransition set. It is executed only at the bulk
            // delete below.
            var query = from mellalio in _mellalioMapRepository.GetAll()
                        where mellalio.MapType == MapType.MELLALIOCardholder
                        where mellalio.PrimaryId == _cardholderId
                        where (from site in _siteRepository.GetAll()
                               join ten in _tenantRepository.GetAll() on site.TenantId equals ten.Id
                               where site.Id == _currentSiteId
                               select ten.MellalioInTransition).FirstOrDefault() == true ||
                          _tenantService.HasDeviceAccess(mellalio)
                        select mellalio;

            // FirstAsync throws when the cardholder no longer exists, which ends the background
            // work before anything is deleted.
            var changedUagId = await db.CardHolders.Where(x => x.Id == _cardholderId).Select(x => x.UagId).FirstAsync();
            _userDeletePacket = new List<UserPacket>();
            _userConfigs = new List<SendConfigMsg>();
            // A requested UAG of null or 0 that differs from the saved one means the UAG was
            // removed, so every user packet with a user number is queued for deletion.
            if (changedUagId != _uagId && (_uagId == 0 || _uagId == null))
            {
                await BuildDeletePacketsForUagRemoved(_cardholderId);
            }
            else if (changedUagId != _uagId && _uagId != 0)
            {
                // delete packets should run before MELLALIO maps are removed
                await BuildDeletePacketsForUagChanged(_cardholderId, _uagId ?? 0);
            }

            // Runs on every call. When _uagId is positive, the direct maps are rebuilt from the
            // UAG; otherwise they are only removed.
            await query.DeleteFromQueryAsync();

            if (_uagId is > 0)
            {
                var uagMapQuery = from mellalio in _mellalioMapRepository.GetAll()
                                  where mellalio.MapType == MapType.UAGCAG
                                  where mellalio.PrimaryId == _uagId
                                  select mellalio;

                // The UAG's maps are loaded before the MELLALIO records are read. A UAG without
                // UAGCAG maps gives an empty id list, so no records match and nothing is inserted.
                var uagMapList = await uagMapQuery.ToListAsync();

                // uagMapList is already in memory, so its MELLALIO ids are sent to the database as a
                // list for Contains.
                var uagMellalioIds = uagMapList.Select(uagmap => uagmap.MellalioId).ToList();
                var addCags = from mellalio in _mellalioRepository.GetAll()
                              where uagMellalioIds.Contains(mellalio.Id)
                              select mellalio;

                var mellalioList = await addCags.ToListAsync();

                foreach (var mellalio in mellalioList)
                {
                    // One MELLALIOCardholder map is inserted per MELLALIO of the UAG, tagged with _tenantId
                    // and the Assigned view mode.
                    var mellalioMap = new MELLALIOMap(_cardholderId, MapType.MELLALIOCardholder, mellalio.Id)
                    {
                        TenantId = _tenantId,
                        ViewMode = MELLALIOViewMode.Assigned
                    };
                    // Inserts are queued one by one and written together by the single
                    // MemberSaveChangesAsync after the loop.
                    _mellalioMapRepository.MemberInsert(mellalioMap);
                }

                await _mellalioMapRepository.MemberSaveChangesAsync();
            }

            // As CreateOrEdit sends them: the delete packets first, then the cardholder's users as they now are.
            var configs = _userDeletePacket.Where(user => user.UserNo > 0).Select(user => new SendConfigMsg
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder, user.ControllerId, user.UserNo.Value),
                ConfigCommand = ConfigCommand.Delete,
                ConfigData = JsonSerializer.Serialize(user)
            }).ToList();
            // Insert messages are added only when there is at least one delete message, so a call
            // without delete packets sends nothing to the panels. Packets with a null or zero user
            // number are left out of both lists.
            if (configs.Count > 0)
            {
                // The cardholder's packets are read after the maps were rebuilt, so each insert
                // reflects the new MELLALIO set.
                configs.AddRange((await GetUserPacketsForCardholder(_cardholderId).Where(user => user.UserNo > 0).ToListAsync()).Select(user => new SendConfigMsg
                {
                    DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder, user.ControllerId, user.UserNo.Value),
                    ConfigCommand = ConfigCommand.Insert,
                    ConfigData = JsonSerializer.Serialize(user)
                }));
                // Deletes and inserts go out in one request, deletes first because they were added
                // first.
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(configs);
            }
        }

        /// <summary>
        /// Delegates the cardholder's MELLALIO listing to the shared base routine.
        /// </summary>
        public Task<PagedResultDto<MELLALIOForViewDto>> GetAllCags(GetAllWmsCommonsInput input)
        {
            return CommonGetAllCags(input);
        }

        public async Task UnlinkUAGList(int cardholderId)
        {
            _userId = (int)GetCurrentUser().Id;

            // Reuses this user's first CardToUag custom map instead of creating one. It is
            // retagged as a MellalioSelection item that points at the cardholder. No save is
            // called here, so the tracked change is written with the request's unit of work. When
            // the user has no CardToUag map, nothing changes.
            var list = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MapType.CardToUag 
                    && x.PrimaryId == _userId);

            if (list != null)
            {
                list.ItemId = (int)DeviceType.MellalioSelection;
                list.Number = cardholderId;
            }
        }

        public async Task<PagedResultDto<CredentialForViewDto>> GetAllCredentails(GetCredentialInput input)
        {

            // The credential service does the filtering and paging. This method reorders the
            // returned page by credential id and copies each item into the cardholder-side DTO; a
            // page with ids 9, 3 and 5 comes back as 3, 5, 9.
            var credList = await _credAppService.GetAllCredentails(input);
            var returnList = credList.Items.OrderBy(x => x.Credential.Id).Select(t =>
                new CredentialForViewDto()
                {
                    Credential = new WmsCredentialDto()
                    {
                        Id = t.Credential.Id,
                        CardNumber = t.Credential.CardNumber,
                        FacilityCode = t.Credential.FacilityCode,
                        CardType = t.Credential.CardType,
                        UseExtNo = t.Credential.UseExtNo,
                        VerifyCardNumber = t.Credential.VerifyCardNumber,
                        VerifyFacilityCode = t.Credential.VerifyFacilityCode,
                        PinCode = t.Credential.PinCode,
                        StartDate = t.Credential.StartDate,
                        EndDate = t.Credential.EndDate,
                        UnlockUseLimit = t.Credential.UnlockUseLimit,
                        ArmDisarmUseLimit = t.Credential.ArmDisarmUseLimit,
                        ArmOnlyUseLimit = t.Credential.ArmOnlyUseLimit,
                        UnlockUseCount = t.Credential.UnlockUseCount,
                        ArmDisarmUseCount = t.Credential.ArmDisarmUseCount,
                        ArmOnlyUseCount = t.Credential.ArmOnlyUseCount,
                        IsLincUser = t.Credential.IsLincUser,
                        LincAccountId = t.Credential.LincAccountId
                    },
                    Properties = new WmsCredPropertyDto()
                    {
                        Id = t.Properties.Id,
                        ImageUrl = t.Properties.ImageUrl
                    }
                });

            // TotalCount is passed through from the credential service unchanged, and Properties
            // carries only Id and ImageUrl.
            return new PagedResultDto<CredentialForViewDto>(credList.TotalCount, returnList.ToList());
        }

        private void SetupCardholderUpdate(CardHolderEdit cardHolderDto)
        {
            // A UAGId of zero or less is stored as null: 0 or -1 becomes null, and a null UAGId
            // stays null.
            if (cardHolderDto.UAGId is <= 0)
                cardHolderDto.UAGId = null;

            // Starts a fresh delete packet list for this call. CreateOrEdit reads it after Update
            // or Create has returned.
            _userDeletePacket = new List<UserPacket>();
        }

        public async Task<int> CreateOrEdit(CreateOrEditCardHolderDto input)
        {
            // The handler is attached first, but it reads _cardHolderAuditHelper and _userConfigs
            // only after commit, so it sends what this method has left in them. The audit log goes
            // out before the device configs.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (_cardHolderAuditHelper != null)
                {
                    await _cardHolderAuditHelper.SendAuditLog();
                }
                // send out device configs
                if (!_userConfigs.IsNullOrEmpty())
                {
                    await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_userConfigs);
                }
            };

            SetupCardholderUpdate(input.CardHolderDto);
            // An Id above zero updates the existing cardholder; a null or non-positive Id creates
            // a new one.
            if (input.CardHolderDto.Id != null && input.CardHolderDto.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            // Starts the outgoing message list for this call. Delete messages are added before
            // insert messages, so the panels drop old users before new ones arrive.
            _userConfigs = new List<SendConfigMsg>();

            if (!_userDeletePacket.IsNullOrEmpty())
            {
                foreach (var user in _userDeletePacket)
                {
                    // send delete packets first   
                    if (user.UserNo != null && user.UserNo > 0)
                        _userConfigs.Add(new()
                        {
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder,
                                user.ControllerId, user.UserNo.Value),
                            ConfigCommand = ConfigCommand.Delete,
                            ConfigData = JsonSerializer.Serialize(user)
                        });
                }
            }

            // added to return new cardholder created from user packets task
            if (_cardholderId > 0)
            {
                // Pending changes are saved first, so GetUserPacketsForCardholder reads the
                // cardholder as just created or updated.
                await _unitOfWorkManager.Current.SaveChangesAsync();
                var userPackets = await GetUserPacketsForCardholder(_cardholderId).ToListAsync();
                foreach (var user in userPackets)
                {
                    // A packet without a user number, null or 0, asks GetNextAvailableUserNumber
                    // for one. If it still has none above zero, no insert message is made for it.
                    if (user.UserNo is null or 0)
                    {
                        user.UserNo = await GetNextAvailableUserNumber(_userNumberRepository, user);
                    }


                    if (user is {UserNo: > 0})
                    {
                        _userConfigs.Add(new()
                        {
                            DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder,
                                user.ControllerId, user.UserNo.Value),
                            ConfigCommand = ConfigCommand.Insert,
                            ConfigData = JsonSerializer.Serialize(user)
                        });
                    }
                }
            }

            // Id.Value throws if the DTO still has no Id after Update or Create.
            return input.CardHolderDto.Id.Value;
        }

        /// <summary>
        /// Used when the UAG is removed: every packet of the cardholder that has a user number is
        /// queued, whatever controller it belongs to.
        /// </summary>
        private async Task BuildDeletePacketsForUagRemoved(int cardHolderId)
        {
            var userPackets = await GetUserPacketsForCardholder(cardHolderId).Where(user => user.UserNo != null).ToListAsync();
            _userDeletePacket.AddRange(userPackets);
        }

        /// <summary>
        /// Only MELLALIO records linked to newUagId by UAGCAG maps are considered, and a packet is
        /// queued when its LocationId equals the record's LocationUid. Every matching packet goes
        /// into _userDeletePacket, but only those with a user number also get a Delete message in
        /// _userConfigs.
        /// </summary>
        private async Task BuildDeletePacketsForUagChanged(int cardHolderId, int newUagId)
        {
            // location is the controller id used for insert/update, so its needed for the delete packet and
            // we only get the location from the mellalio's attached to the cardholder's uag
            var mellalioList = await _mellalioRepository.GetAll().Where(mellalio =>
                (from map in _mellalioMapRepository.GetAll()
                    where map.MapType == MapType.UAGCAG
                    where map.PrimaryId == newUagId
                    where map.MellalioId == mellalio.Id
                    select map.MellalioId).Contains(mellalio.Id)).ToListAsync();

            // All of the cardholder's packets are loaded once, synchronously, then filtered per
            // MELLALIO in memory.
            var userPackets1 = GetUserPacketsForCardholder(cardHolderId).ToList();
            IList<UserPacket> userPackets = new List<UserPacket>();
            IList<UserPacket> deletePackets = new List<UserPacket>();

            foreach (var mellalio in mellalioList)
            {
                // Each pass replaces userPackets with the packets for this record's location,
                // while deletePackets keeps adding across all records.
                userPackets = userPackets1.Where(x => x.LocationId == mellalio.LocationUid).ToList();
                foreach (var packet in userPackets)
                {
                    deletePackets.Add(packet);
                    // A packet without a user number is still queued for deletion, but it gets no
                    // panel message because its DeviceUid needs the number.
                    if (packet.UserNo == null) continue;
                    // send packet to delete user, since we are changing controller location
                    _userConfigs.Add(new()
                    {
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessGroupCardholder,
                            packet.ControllerId, packet.UserNo.Value),
                        ConfigCommand = ConfigCommand.Delete,
                        ConfigData = JsonSerializer.Serialize(packet)
                    });
                }
            }
            _userDeletePacket.AddRange(deletePackets);
        }
    }

}
