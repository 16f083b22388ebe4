/*
 * Lists controller-type devices for the caller's tenant and regions, and enrols pending devices as
 * controllers. ActivatePendingControllers validates the request, stores the region, user and
 * enrolment DTO in instance fields, and then calls StartBatchProcessing.
 * ProcessBatchBackgoundWorker reads those fields to convert each device the user queued through
 * AssignDevice custom-map rows. For each converted device it writes identifier maps, timezone
 * links, three alarm groups, two bus configurations and a region-map row in its own DbContext, and
 * at the end deletes the user's AssignDevice rows. GetAll builds its results from GetAllQuery and
 * replaces the status text of devices still waiting for enrolment, while select-all and selection
 * counting force the type filter to Controller unless it is UhfReader.
 */
using Abp.Authorization;
using Abp.UI;
using System.Linq;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Abp.Domain.Repositories;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using quadavan.DeviceControls;
using Abp.Domain.Uow;
using quadavan.Authorization.Users;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using Abp.Extensions;
using Abp.Localization;
using System.Net.NetworkInformation;
using Abp.Domain.Entities;
using quadavan.ServiceCore.Shared;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using System.Text.Json;
using System.Linq.Dynamic.Core;
using Abp.Linq.Extensions;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Api;
using quadavan.Authorization;
using static quadavan.ServiceCore.Shared.CryptoPrivate;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService : WmsDevicesAppService, IWmsControllersAppService
    {
        private readonly ILicenseAppService _licenseAppService;
        private readonly IAlarmGroupsAppService _alarmGroupsAppService;
        private int _controllerId;
        private bool _assignSelectedItems;
        /// <summary>
        /// Region reported in the operator event raised for each enrolled device; it is the
        /// request's RegionId or, when that is null, the system default region.
        /// </summary>
        private int _regionId;
        private bool? _filterTrueFalse;
        private List<int> _hasChildrenList;
        /// <summary>
        /// Enrolment request kept by ActivatePendingControllers; ProcessBatchBackgoundWorker reads
        /// its SiteId, RegionId, CredentialTypeId and EncryptionKey for every device it converts.
        /// </summary>
        private EnrolControllerDto _enrollControllerDto;
        private readonly IWmsHolidaysAppService _holidaysAppService;
        private readonly IWmsTimezonesAppService _timezonesAppService;
        private readonly IRepository<Region> _regionRepository;
        private readonly IRepository<CredentialGroup> _credentialGroupRepository;
        private readonly IRepository<UserNumber> _userNumberRepository;
        private readonly IWmsCredentialsAppService _wmsCredentialsAppService;
        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<WmsCredential> _credentialRepository;

        /// <summary>
        /// Passes the shared repositories and services to WmsDevicesAppService, partly by position
        /// and partly by name, and keeps the ones this service reads itself.
        /// </summary>
        public WmsControllersAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IDeviceControlAppService deviceControlAppService,
            IServicePermissionManager servicePermissionManager,
            IRepository<TimezoneHolidayLink> tzLinkRepository,
            IRepository<Site> siteRepository,
            IListAppService listAppService,
            IRepository<CustomMap> customMapRepository,
            IUnitOfWorkManager unitOfWorkManager,
            ILicenseAppService licenseAppService,
            IAlarmGroupsAppService alarmGroupsAppService,
            IWmsRegionsAppService regionsAppService,
            IWmsHolidaysAppService holidaysAppService,
            IWmsTimezonesAppService timezonesAppService,
            IRepository<Region> regionRepository,
            IRepository<MapElement> mapElementRepository,
            IRepository<DeviceStatus> deviceStatusRepository,
            IRepository<WmsCredential> credentialRepository,
            IRepository<CredentialGroup> credentialGroupRepository,
            IRepository<UserNumber> userNumberRepository,
            IRepository<RequestQueue> requestQueueRepository,
            IRepository<AutomationAction> automationActionRepository,
            IRepository<AutomationTrigger> automationTriggerRepository,
            ILocalizationManager localizationManager,
            IServiceResourceManager serviceResourceManager,
            IRepository<RegionMap> regionMapRepository,
            IWmsCredentialsAppService wmsCredentialsAppService
        )
            : base(deviceRepository, deviceConfigRepository, servicePermissionManager, tzLinkRepository,
                  siteRepository, listAppService, customMapRepository, alarmGroupsAppService,
                  deviceControlAppService, serviceResourceManager, regionMapRepository: regionMapRepository, deviceStatusRepository: deviceStatusRepository,
                  regionRepository: regionRepository, mapElementRepository: mapElementRepository,
                  requestQueueRepository: requestQueueRepository,
                  automationActionRepository: automationActionRepository,
                  automationTriggerRepository: automationTriggerRepository,
                  localizationManager: localizationManager, unitOfWorkManager: unitOfWorkManager, licenseAppService: licenseAppService)
        {
            _licenseAppService = licenseAppService;
            _alarmGroupsAppService = alarmGroupsAppService;
            _regionsAppService = regionsAppService;
            _regionMapRepository = regionMapRepository;
            _holidaysAppService = holidaysAppService;
            _timezonesAppService = timezonesAppService;
            _regionRepository = regionRepository;
            _credentialGroupRepository = credentialGroupRepository;
            _userNumberRepository = userNumberRepository;
            _wmsCredentialsAppService = wmsCredentialsAppService;
            _deviceStatusRepository = deviceStatusRepository;
            _credentialRepository = credentialRepository;
            _serviceResourceManager = serviceResourceManager;
        }

        /// <summary>
        /// Only users with the controller-create permission may enrol. The checks run in this
        /// order: write access, a non-empty selection, then the serial number. Any failure throws
        /// before the enrolment DTO is stored, although _regionId and _userId are already set by
        /// then.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Controllers_Create)]
        public async Task ActivatePendingControllers(EnrolControllerDto enrollControllerDto)
        {
            await TestWriteAccess();

            // A null RegionId falls back to the cached system default region; for example,
            // RegionId 7 is kept and null becomes the default.
            _regionId = enrollControllerDto.RegionId ?? CachedManager.Instance.GetSystemDefaultRegionId();
            _userId = (int)GetCurrentUser().Id;

            if ((await GetSelectedCount()) == 0)
                throw new UserFriendlyException(L("NoDeviceSelectedToEnroll"));

            // Rejects the request only if a device of type Controller already has this serial
            // number as its Identity; devices of other types with the same Identity are not
            // counted.
            await CheckForDuplicateController(enrollControllerDto.SerialNumber);

            // Stored on the instance because ProcessBatchBackgoundWorker reads it rather than
            // taking parameters. Assigning it only after validation means a rejected request does
            // not replace it.
            _enrollControllerDto = enrollControllerDto;
            // Hands off with EventCode.UpdateToInProgress; the per-device conversion is in
            // ProcessBatchBackgoundWorker.
            await StartBatchProcessing(EventCode.UpdateToInProgress);          //In Progress 
        }

        /// <summary>
        /// Counts the whole filtered query and fetches one sorted page. Afterwards it replaces
        /// ExtraInfo for devices whose ExtraInfo holds the waiting-for-enrolment code.
        /// </summary>
        [HttpPost]
        public override async Task<PagedResultDto<quadavan.Entities.Dtos.DeviceDto>> GetAll(GetWmsDevicesInput input)
        {
            var query = await GetAllQuery(input);
            // Sorting is a Dynamic LINQ string that must name DeviceDto properties. When it is
            // blank the order is "Name asc", so Sorting null sorts by Name ascending.
            var orderHint = string.IsNullOrEmpty(input.Sorting) ? "Name asc" : input.Sorting;
            var pagedAndFilteredDevices = query.OrderBy(orderHint).PageBy(input);

            // The count runs on the unpaged query, so TotalCount covers every matching device
            // while output holds a single page.
            var totalCount = await query.CountAsync();
            var output = await pagedAndFilteredDevices.ToListAsync();

            // Alter 'Waiting For Enrolment' to 'Waiting For Transmission' for ones with outstanding trans in the UmsDeviceStatus table 
            foreach (var device in output)
            {
                // Interpolating the enum writes its member name after an E, so the test matches
                // only an ExtraInfo of exactly that text. In GetAllQuery, ExtraInfo is filled with
                // the site name.
                if (device.ExtraInfo == $"E{EventCode.WaitingForEnrolment}")
                {
                    // This is one lookup per matching device. A DeviceStatus row with the same uid
                    // and EventCode EnrolmentInProgressPoll supplies the replacement text; without
                    // such a row ExtraInfo stays as it was.
                    var status = await _deviceStatusRepository.FirstOrDefaultAsync(x => x.StatusUid == device.DeviceUid && x.EventCode == (int) EventCode.EnrolmentInProgressPoll);
                    if (status != null)
                    {
                        device.ExtraInfo = status.ResourceText;
                    }
                }
            }

            return new PagedResultDto<quadavan.Entities.Dtos.DeviceDto>(totalCount, output);
        }

        /// <summary>
        /// IgnoreApi keeps this override out of the generated API description; it returns 0
        /// whatever the inputs.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        public override async Task<int> GetNextDeviceForEdit(int currentId, GetWmsDevicesInput input)
        {
            return 0;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        public override async Task<int> GetPreviousDeviceForEdit(int currentId, GetWmsDevicesInput input)
        {
            return 0;
        }


        [ApiExplorerSettings(IgnoreApi = true)]
        public override async Task<FirstLastDto> GetFirstAndLastIds(bool excludeControllers, GetWmsDevicesInput input)
        {
            return new FirstLastDto();
        }

        /// <summary>
        /// Builds a no-tracking device query projected to DeviceDto without running it. The base
        /// conditions always apply: positive Address, a RegionId inside RegionsFilter, the current
        /// tenant, and one of five controller types. After them come either the search or the type
        /// filter, then the optional assigned-region and parent filters.
        /// </summary>
        private async Task<IQueryable<quadavan.Entities.Dtos.DeviceDto>> GetAllQuery(GetWmsDevicesInput input)
        {
            // Stores the session tenant on the instance; both the tenant condition below and
            // ProcessBatchBackgoundWorker read _tenantId.
            _tenantId = AbpSession.TenantId;
            // With no region filter supplied, the user's allowed regions decide. The list is written
            // back into the input object.
            if (input.RegionsFilter == null || input.RegionsFilter.Count == 0)
            {
                List<int> regions = await _servicePermissionManager.GetAllowedRegionIds(AbpSession);

                input.RegionsFilter = regions;
            }

            var query = _deviceRepository.GetAll();

            // Parent with its configs, Site and DeviceConfigs are included for the filters and the
            // projection. AsNoTracking means the returned rows are not tracked for saving.
            query = query
                .Include(x => x.Parent).Include(x => x.Parent.DeviceConfigs)
                .Include(x => x.Site)
                .Include(x => x.DeviceConfigs)
                .Where(d => d.Address > 0 && d.RegionId != null &&
                            d.TenantId == _tenantId && input.RegionsFilter.Contains((int) d.RegionId) &&
                           (
                           d.Type == DeviceType.Controller 
                           || d.Type == DeviceType.Uec
                           || d.Type == DeviceType.Aex 
                           || d.Type == DeviceType.UhfReader 
                           || d.Type == DeviceType.GallagherController
                           )
            )
                    .AsNoTracking()
                    ;

            // The search needs at least three characters. With "ab" the search is ignored and the
            // type filter applies instead; "abc" is matched as %abc% against name, address and
            // identity, including the parent's. A qualifying search string skips TypeFilter
            // entirely.
            if (input.SearchString != null && input.SearchString.Length >= 3)
            {
                query = query.Where(qr =>
                    EF.Functions.Like(qr.Name, $"%{input.SearchString}%") ||
                    EF.Functions.Like(qr.Parent != null ? qr.Address.ToString() : qr.Name, $"%{input.SearchString}%") ||
                    EF.Functions.Like(qr.Parent != null ? qr.Parent.Name : null, $"%{input.SearchString}%") ||
                    EF.Functions.Like(qr.Parent != null ? qr.Parent.Address.ToString() : qr.Name, $"%{input.SearchString}%") ||
                    EF.Functions.Like(qr.Identity, $"%{input.SearchString}%") ||
                    EF.Functions.Like(qr.Parent.Identity, $"%{input.SearchString}%")
                    );
            }
            else
            {
                // ControllerType keeps controllers with at least one DeviceConfig, and
                // ControllerEnrolled keeps those whose first config has ConfigData.
                // ControllerServiceCard adds a ServiceCard type condition. Any other value adds no
                // condition.
                if (input.TypeFilter == DeviceTypeFilterEnum.ControllerType)
                {
                    // Default controller type blank
                    query = query.Where(d => d.Type == DeviceType.Controller || d.Type == DeviceType.Uec || d.Type == DeviceType.Aex || d.Type == DeviceType.UhfReader || d.Type == DeviceType.GallagherController);
                    query = query.Where(d => d.DeviceConfigs.Count > 0);
                }
                else if (input.TypeFilter == DeviceTypeFilterEnum.ControllerEnrolled)
                {
                    query = query.Where(d => d.Type == DeviceType.Controller || d.Type == DeviceType.Uec || d.Type == DeviceType.Aex || d.Type == DeviceType.UhfReader || d.Type == DeviceType.GallagherController);
                    query = query.Where(d => d.DeviceConfigs.Count > 0 && d.DeviceConfigs.First().ConfigData != null);
                }
                else if (input.TypeFilter == DeviceTypeFilterEnum.ControllerServiceCard)
                {
                    query = query.Where(d =>  d.Type == DeviceType.ServiceCard);
                }
            }

            if (input.AssignedRegions != null && input.AssignedRegions.Count != 0)
            {
                // Controllers with one of the given regions assigned (the WmsControllerMap rows that
                // InitialiseRegionList and UpdateAssignedRegions read and write).
                query = query.Where(x => _regionMapRepository.GetAll().Any(m => m.MapType == RegionMapType.WmsControllerMap && m.PrimaryId == x.Id && input.AssignedRegions.Contains(m.RegionId)));
            }

            if (input.ParentControllerAddress != null && input.ParentControllerAddress.Count > 0)
            {
                // Keeps devices whose ParentId is one of the listed values; despite the property
                // name, the values are compared with ParentId, not with an address.
                query = query.Where(u => input.ParentControllerAddress.Contains(u.ParentId));
            }




            // For devices with a parent, ControllerName, USBNo and Controller come from the
            // parent; otherwise USBNo and Controller use the device's own Identity and Address. A
            // null RegionId becomes 0. ROKEnabled is true only when the first DeviceConfig has
            // ConfigData that deserializes to an EnrollmentConfig with RexInEnable equal to 1; a
            // missing config or null data gives false.
            var result = query.Select(x => new quadavan.Entities.Dtos.DeviceDto
            {
                Id = x.Id,
                Version = "",
                DeviceUid = x.DeviceUid,
                ControllerNo = x.Identity,
                ControllerName = x.Parent != null ? x.Parent.Name : "",

                Type = x.Type,
                USBNo = x.Parent != null ? x.Parent.Identity : x.Identity,
                Controller = x.Parent != null ? x.Parent.Address : x.Address,
                ControllerType = x.Parent != null ? x.Parent.Name : null,
                Address = x.Address,
                Tzs = "",
                Model = null,
                Name = x.Name,
                Text = x.Address.ToString(),
                SerialNumber = x.Identity,
                RegionId = x.RegionId ?? 0,
                ExtraInfo = (x.Site) != null ? x.Site.Name : null,
                RegionName = x.Region != null ? x.Region.Name : null,
                Selected = false,
                HasSubDevice = false,
                GallagherSetup = (x.Type == DeviceType.GallagherController),
                ROKEnabled = x.DeviceConfigs != null && x.DeviceConfigs.Count > 0 && x.DeviceConfigs.First().ConfigData != null
                         && JsonSerializer.Deserialize<EnrollmentConfig>(x.DeviceConfigs.First().ConfigData, (JsonSerializerOptions)null)
                                            .RexInEnable == 1,
            });

            // Returned unexecuted so GetAll can add sorting, counting and paging before the
            // database is queried.
            return result;


        }

        /// <summary>
        /// Lists controllers for the holiday and timezone page. Each Address is replaced by the
        /// RecordNo of the link between that controller and the device id stored in the user's
        /// DefaultHolTzServiceTab custom map.
        /// </summary>
        [HttpPost]
        public async Task<PagedResultDto<quadavan.Entities.Dtos.DeviceDto>> GetAllForHolidayAndTimezone(GetWmsDevicesInput input)
        {
            // Forces the type filter to Controller whatever the caller sent.
            input.DeviceTypeFilter =  DeviceType.Controller;
            
            // Calls the base GetAll, not the override above, so this class's ExtraInfo replacement
            // does not apply here.
            var result = await base.GetAll(input);
            var userId = (int)GetCurrentUser().Id;
            var initCheck = await _customMapRepository.FirstOrDefaultAsync(x => x.MapType == MappingType.DefaultHolTzServiceTab
                 && x.PrimaryId == userId);

            foreach (var item in result.Items)
            {
                // Without a stored map or a Number in it, every Address is cleared to null.
                if (initCheck != null && initCheck.Number != null)
                {
                    var holidayTzEditId = (int)initCheck.Number;

                    // This is one query per listed controller. FirstOrDefaultAsync on an int
                    // projection yields 0 when no link exists, so both "no link" and record number
                    // 0 end up as null; for example, RecordNo 5 gives Address 5.
                    int tz24hour = await _tzLinkRepository.GetAll()
                        .Where(link => link.DeviceId == holidayTzEditId && link.ControllerId == item.Id)
                        .Select(link => link.RecordNo)
                        .FirstOrDefaultAsync();

                    item.Address = tz24hour > 0 ? tz24hour : null;
                }
                else
                {
                    item.Address = null;
                }
            }
            return result;
        }
        /// <summary>
        /// Any filter other than UhfReader is replaced by Controller before the base select-all
        /// runs; for example, GallagherController becomes Controller and UhfReader stays.
        /// </summary>
        public override async Task<int> SelectAll(GetWmsDevicesInput input)
        {
            if (input.DeviceTypeFilter != DeviceType.UhfReader)
            {
                input.DeviceTypeFilter = DeviceType.Controller;
            }
            
            return await base.SelectAll(input);
        }

        /// <summary>
        /// In select-all mode the count is recomputed through UpdateSelectAll, using a filter built
        /// from the stored selection type with the same UhfReader-or-Controller rule as SelectAll.
        /// Otherwise the base count is returned.
        /// </summary>
        public override async Task<int> GetSelectedCount()
        {
            if (await IsSelectAll())
            {
                var type = await GetSelectionType();
                var input = new GetWmsDevicesInput()
                {
                    DeviceTypeFilter = type != DeviceType.UhfReader ? DeviceType.Controller : type
                };

                return await UpdateSelectAll(input);
            }
            else
                return await base.GetSelectedCount();
        }

        /// <summary>
        /// Works in its own DbContext and reads its inputs from instance fields: _userId,
        /// _tenantId, _regionId and _enrollControllerDto. Its work list is the ItemId of each
        /// AssignDevice custom map owned by the user.
        /// </summary>
        protected override async Task ProcessBatchBackgoundWorker()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var enrolmentList = await db.CustomMaps.Where(x => x.MapType == MappingType.AssignDevice && x.PrimaryId == _userId)
                    .Select(x => x.ItemId).ToListAsync();

                // Both the 24-hour and the service timezone devices must exist for the tenant. If
                // either is missing, the method throws before any device is changed.
                var tz24hour = await db.Devices.FirstOrDefaultAsync(x => x.Type == DeviceType.Timezone && x.Address == (int)Timezone.Timezone24Hour && x.TenantId == _tenantId);
                if (tz24hour == null)
                    throw new UserFriendlyException(L("Missing24HourTimezone"));
                var tzService = await db.Devices.FirstOrDefaultAsync(x => x.Type == DeviceType.Timezone && x.Address == (int)Timezone.ServiceTimezone && x.TenantId == _tenantId);
                if (tzService == null)
                    throw new UserFriendlyException(L("MissingServiceTimezone"));

                List<int> mapList = new();

                var systemDefaultRegionId = CachedManager.Instance.GetSystemDefaultRegionId();

                // Every queued id is visited. Ids whose device is not a UhfReader or
                // GallagherController are left unchanged but still go into mapList.
                foreach (var id in enrolmentList)
                {

                    var umsDevice = await db.Devices.FirstOrDefaultAsync(x => x.Id == id && (x.Type == DeviceType.UhfReader || x.Type == DeviceType.GallagherController));

                    if (umsDevice != null)
                    {
                        // The conversion sets the type to Controller, takes site and region from
                        // the request (region falling back to the system default) and enables the
                        // device.
                        umsDevice.Type = DeviceType.Controller;
                        umsDevice.SiteId = _enrollControllerDto.SiteId;
                        umsDevice.RegionId = _enrollControllerDto.RegionId ?? systemDefaultRegionId;
                        umsDevice.Enabled = true;

                        db.Devices.Update(umsDevice);

                        // A positive CredentialTypeId adds an Identifier map from the device to
                        // that credential type; 0 or less adds none.
                        if (_enrollControllerDto.CredentialTypeId > 0)
                        {
                            db.CustomMaps.Add(new CustomMap
                            {
                                MapType = MappingType.Identifier,
                                PrimaryId = id,
                                ItemId = _enrollControllerDto.CredentialTypeId,
                                TenantId = _tenantId,
                            });
                        }

                        // The first non-deleted MultiTech credential group, if any, is mapped as a
                        // further Identifier. FirstOrDefault yields 0 when none exists, and the
                        // check below skips it.
                        var technology = db.CredentialGroups.Where(x => x.Technology == (int)CredentialTechnology.MultiTech && !x.IsDeleted).Select(x => x.Id).FirstOrDefault();
                        if (technology > 0)
                        {
                            db.CustomMaps.Add(new CustomMap
                            {
                                MapType = MappingType.Identifier,
                                PrimaryId = id,
                                ItemId = technology,
                                TenantId = _tenantId,
                            });
                        }

                        // Only existing, non-empty ConfigData is rewritten: the request's
                        // EncryptionKey is passed through CryptoPrivate.Encrypt and stored in the
                        // EnrollmentConfig JSON. A device without config data receives no key.
                        DeviceConfig? ctrlConfig = await db.DeviceConfigs
                            .FirstOrDefaultAsync(x => x.DeviceId == id);

                        if (ctrlConfig != null && !ctrlConfig.ConfigData.IsNullOrEmpty())
                        {
                            var enrollConfig = JsonSerializer.Deserialize<EnrollmentConfig>(ctrlConfig.ConfigData);
                            enrollConfig.EncryptionKey = CryptoPrivate.Encrypt(_enrollControllerDto.EncryptionKey);
                            ctrlConfig.ConfigData = JsonSerializer.Serialize(enrollConfig);
                        }

                        // When we do device enrol, create default 24 hour timezone entry
                        db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink
                        {
                            ControllerId = id,
                            DeviceId = tz24hour.Id,
                            RecordNo = 0,
                            CreatorUserId = _userId,
                            CreationTime = DateTime.Now
                        });

                        // When we do device enrol, create default Service timezone entry
                        db.TimezoneHolidayLinks.Add(new TimezoneHolidayLink
                        {
                            ControllerId = id,
                            DeviceId = tzService.Id,
                            RecordNo = 25,
                            CreatorUserId = _userId,
                            CreationTime = DateTime.Now
                        });

                        // CreateAlarmGroup calls SaveChangesAsync on this context, so the device
                        // update, identifier maps and timezone links added above are written here,
                        // not only at the ten-id save.
                        await CreateDefaultAlarmGroups(db, id);
                        // Casts the device's RegionId and SiteId to int, so the request's SiteId
                        // must not be null or the cast throws.
                        await CreateDefaultBusConfiguration(db, umsDevice);
                        // The operator event carries _regionId and the device name followed by the
                        // localized success text.
                        await EventServiceClient.RaiseOperatorEventAsync(EventCode.DeviceCreated, _userId, umsDevice.Name + " " + L("SuccessfullyEnrolled"), _regionId);          //Update status

                        //When we do device enrol log region map
                        await db.Database.ExecuteSqlRawAsync("insert into UmsRegionMap (MapType, PrimaryId, RegionId, CreationTime, CreatorUserId, LastModificationTime) values " +
                                                             "({0}, {1}, {2}, {3}, {4}, {5})", (int)RegionMapType.Device, umsDevice.Id, umsDevice.RegionId, DateTime.Now, _userId, DateTime.Now);

                    }
                    mapList.Add(id);

                    // Every tenth id, the ids gathered so far go to ClearInProgessList and pending
                    // changes are saved. With 25 ids this happens after the 10th and 20th; the
                    // remaining ids are cleared after the loop and the final SaveChangesAsync
                    // writes the rest.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(db, mapList);
                        mapList.Clear();

                        await db.SaveChangesAsync();
                    }

                }

                // Ids left over after the last full batch of ten are cleared here.
                if (mapList.Count > 0)
                {
                    await ClearInProgessList(db, mapList);
                }

                // Deletes all of the user's AssignDevice rows in one statement after every id is
                // handled, including ids that were not converted. The interpolated values are sent
                // as SQL parameters.
                await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MappingType.AssignDevice}");
                await db.SaveChangesAsync();
            }
        }


        /// <summary>
        /// Creates an AlarmGroup device under the controller, then its config. The first save
        /// generates the device Id, which is copied to input.Id and the config's DeviceId before
        /// ProcessAlarmGroupData builds ConfigData from input.
        /// </summary>
        private async Task CreateAlarmGroup(quadavanDbContext dbContext, CreateOrEditAlarmGroupDto input)
        {
            var parent = new CreateOrEditDeviceDto
            {
                Address = input.Address,
                ParentId = input.ControllerId,
                Type = DeviceType.AlarmGroup,
                Name = input.Name,
            };

            var umsDevice = ObjectMapper.Map<Device>(parent);
            umsDevice.TenantId = _tenantId;
            umsDevice.CreatorUserId = _userId;
            umsDevice.CreationTime = DateTime.Now;

            // ParentId and Address are cast to int, so the DTO must carry both; the uid combines
            // the type, controller id and alarm-group address.
            umsDevice.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.AlarmGroup, (int)parent.ParentId, (int)parent.Address);
            await dbContext.Devices.AddAsync(umsDevice);

            await dbContext.SaveChangesAsync();

            input.Id = umsDevice.Id;

            DeviceConfig config = new DeviceConfig();
            config.DeviceId = umsDevice.Id;
            config.TenantId = _tenantId;
            config.ConfigData = AlarmGroupsAppService.ProcessAlarmGroupData(input);

            await dbContext.DeviceConfigs.AddAsync(config);
            await dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Creates a BusConfiguration child device and saves it to obtain an Id. It then stores
        /// BusId, ProtocolId, BaudRate and EncryptionKey as JSON in the device's DeviceConfig.
        /// </summary>
        private async Task CreateBusConfiguration(quadavanDbContext dbContext, BusConfigDto input)
        {
            var parent = new CreateOrEditDeviceDto
            {
                Address = input.BusId,
                ParentId = input.ControllerId,
                Type = DeviceType.BusConfiguration,
                RegionId = input.RegionId,
                SiteId = input.SiteId
            };

            var umsDevice = ObjectMapper.Map<Device>(parent);
            umsDevice.TenantId = _tenantId;
            umsDevice.CreatorUserId = _userId;
            umsDevice.CreationTime = DateTime.Now;

            var uid = UidHelper.BuildDeviceUid(DeviceType.BusConfiguration, (int)parent.ParentId, (int)parent.Address);
            umsDevice.DeviceUid = uid;
            // The name is the enum member name, a hyphen and the uid built above.
            umsDevice.Name = $"{DeviceType.BusConfiguration}-{uid}";
            await dbContext.Devices.AddAsync(umsDevice);

            await dbContext.SaveChangesAsync();

            DeviceConfig config = new DeviceConfig();
            config.DeviceId = umsDevice.Id;
            config.TenantId = _tenantId;
            var busConfig = new BusConfigData()
            {
                BusId = input.BusId,
                ProtocolId = input.ProtocolId,
                BaudRate = input.BaudRate,
                EncryptionKey = input.EncryptionKey
            };

            config.ConfigData = System.Text.Json.JsonSerializer.Serialize(busConfig);

            await dbContext.DeviceConfigs.AddAsync(config);
            await dbContext.SaveChangesAsync();

        }


        /// <summary>
        /// Creates three alarm groups at addresses 1, 2 and 3 with localized names. Address 1 sets
        /// only the single bit given by AlarmGroupUserBit. Addresses 2 and 3 share the same
        /// Options, Menus and area settings; only address 2 sets AlternateAlarmGroupNo.
        /// </summary>
        private async Task CreateDefaultAlarmGroups(quadavanDbContext dbContext, int controllerId)
        {
            // No Access AG
            await CreateAlarmGroup(dbContext, new CreateOrEditAlarmGroupDto()
            {
                ControllerId = controllerId,
                Address = 1,
                Name = L("NoAccess"),
                Options = 1u << AlarmGroupsAppService.AlarmGroupUserBit,
            });

            // Master RAS or Door AG
            await CreateAlarmGroup(dbContext, new CreateOrEditAlarmGroupDto()
            {
                ControllerId = controllerId,
                Address = 2,
                AlternateAlarmGroupNo = 0,
                AreaGroupUsed = true,
                AssignedAreaNo = 1,
                Arm = true,
                Reset = true,
                Name = L("MasterRASOrDoor"),
                Options = 16740319,
                Menus = 16777215,
            });

            // Master Code or Access AG
            await CreateAlarmGroup(dbContext, new CreateOrEditAlarmGroupDto()
            {
                ControllerId = controllerId,
                Address = 3,
                AreaGroupUsed = true,
                AssignedAreaNo = 1,
                Arm = true,
                Reset = true,
                Name = L("MasterCodeAccess"),
                Options = 16740319,
                Menus = 16777215,
            });
        }

        private async Task CheckForDuplicateController(string serialNumber)
        {
            var duplicate = await _deviceRepository.FirstOrDefaultAsync(x => x.Identity == serialNumber && x.Type == DeviceType.Controller);

            if (duplicate != null)
                throw new UserFriendlyException(L("ControllerSerialNumberDuplicated", serialNumber));
        }

        /// <summary>
        /// This service does not create child devices through the base create path; any such call
        /// throws UnsupportedRequest.
        /// </summary>
        protected override Task<Device> CreateNonParentDevice(CreateOrEditDeviceDto input)
        {
            throw new UserFriendlyException(L("UnsupportedRequest"));
        }

        /// <summary>
        /// One BusConfigDto serves both buses, and only BusId changes before the second call.
        /// CreateBusConfiguration copies the values into new objects, so the first bus's records
        /// are not affected.
        /// </summary>
        private async Task CreateDefaultBusConfiguration(quadavanDbContext dbContext, Device umsDevice)
        {
            // Create the bus configuration for 1 and 2.

            var busConfig = new BusConfigDto
            {
                ControllerId = umsDevice.Id,
                RegionId = (int)umsDevice.RegionId,
                SiteId = (int)umsDevice.SiteId,
                BusId = (int)Bus.Bus1,
                ProtocolId = (byte)128,
                BaudRate = (byte)0,
                EncryptionKey = ""

            };
            await CreateBusConfiguration(dbContext, busConfig);

            busConfig.BusId = (int)Bus.Bus2;
            busConfig.ProtocolId = (byte)128;
            await CreateBusConfiguration(dbContext, busConfig);
        }

        public override async Task DeleteSelectedItems()
        {
            await TestWriteAccess();

            if ((await GetSelectedCount()) == 0)
                throw new UserFriendlyException(L("NoItemSelected"));

            _assignSelectedItems = false;
            var userId = (int)GetCurrentUser().Id;
        }
    }
}
