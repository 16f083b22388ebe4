/*
 * Reads, searches, creates, edits and deletes alarm group device records for a controller, keeping
 * each group's settings as JSON-serialized AlarmGroupData in DeviceConfig.ConfigData. Both read
 * paths deserialize that JSON and expand it either into the areas of a linked area group, fetched
 * through IAreaGroupsAppService, or into a single area whose permissions come from bits of
 * AlarmGroupFlags. Writes enter through CreateOrEdit, which checks the permission and then calls
 * Create or Update; both build the JSON with ProcessAlarmGroupData. The DTO's Options carries
 * AlarmGroupFlags in its low bits and UserCategories in bits 16–23, and the read paths merge the
 * two back into that shape. Link queries count alarm groups that name this one as their alternate,
 * plus controller access groups whose key maps to its address.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.UI;
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Entities.AlarmGroups.Dtos;
using System.Collections;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;

namespace quadavan.Entities
{
    /// <summary>
    /// Relies on inherited repositories, the unit of work manager and the audit state, all of which
    /// the constructor sets.
    /// </summary>
    public class AlarmGroupsAppService : quadavanDeviceTimezoneServiceBase, IAlarmGroupsAppService
    {
        /// <summary>
        /// Bit positions inside AlarmGroupFlags, which is also the low part of the DTO's Options
        /// value.
        /// </summary>
        public static int AlarmGroupAlarmControlBit = 1; //enabled for input assigned to this AG can cause panel alarm control
        public static int AlarmGroupResetBit = 2;        //enabled to allow these users to reset the panel
        public static int AlarmGroupArmBit = 3;       //enabled to allow these users to arm the areas
        public static int AlarmGroupUserBit = 5;       //enabled to activate user device rules for these users
        public static int AlarmGroupPromptBit = 6;       //enabled to notify these users to disarm their withheld areas when powered up or reset
        public static int AlarmGroupForcedArmBit = 9; //enabled to allow these users to ignore not-armable inputs during arming
        public static int AlarmGroupDisarmBit = 11;   //enabled to allow these users to disarm the areas
        public static int AlarmGroupTimedBit = 14;   //enabled to allow these users to create timed intervals
        /// <summary>
        /// Bit positions inside the Menus value.
        /// </summary>
        public static int AlarmGroupMenuPanelStatus = 0;
        public static int AlarmGroupMenuHistory = 4;
        public static int AlarmGroupMenuInputText = 8;
        public static int AlarmGroupMenuIsolate = 9;  //if this is on and if the arrow is on, gives menu for isolating points 
        public static int AlarmGroupMenuDeisolate = 10;//if this is on and if the arrow is on, gives menu for de-isolating points 
        /// <summary>
        /// Sets bits 1, 5, 6 and 9, so the value is 2 + 32 + 64 + 512 = 610.
        /// </summary>
        public static uint DefaultOptionsForAreaGoup = (1U << AlarmGroupAlarmControlBit) | (1U << AlarmGroupUserBit) | (1U << AlarmGroupPromptBit) | (1U << AlarmGroupForcedArmBit);
        /// <summary>
        /// The OR adds bits 1, 5 and 9, which are already set, so this also equals 610.
        /// </summary>
        public static uint DefaultOptions = DefaultOptionsForAreaGoup | ((1U << AlarmGroupAlarmControlBit) | (1U << AlarmGroupUserBit) | (1U << AlarmGroupForcedArmBit));
        /// <summary>
        /// Sets bits 0, 4, 8, 9 and 10, which gives 1 + 16 + 256 + 512 + 1024 = 1809.
        /// </summary>
        public static uint DefaultMenus = (1U << AlarmGroupMenuPanelStatus) | (1U << AlarmGroupMenuHistory) | (1U << AlarmGroupMenuInputText) | (1U << AlarmGroupMenuIsolate) | (1U << AlarmGroupMenuDeisolate);
        /// <summary>
        /// Queried only in FindDeviceLinked, to count controller access groups that point at an
        /// alarm group.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        private readonly IAreaGroupsAppService _areaGroupsAppService;
        private readonly ILogger<AlarmGroupsAppService> _logger;
        /// <summary>
        /// Assigns the inherited fields that the base-class helpers (GetDeviceConfig,
        /// GetDeviceName, Create and others) read.
        /// </summary>
        public AlarmGroupsAppService(IRepository<Device> deviceRepository, IRepository<DeviceConfig> deviceConfigRepository, IUnitOfWorkManager unitOfWorkManager, IRepository<TimezoneHolidayLink> tzLinkRepository, IAreaGroupsAppService areaGroupsAppService,
       ILogger<AlarmGroupsAppService> logger, ILocalizationManager localizationManager, IRepository<ControllerAccessGroup> mellalioRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _tzLinkRepository = tzLinkRepository;
            _mellalioRepository = mellalioRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _areaGroupsAppService = areaGroupsAppService;
            _logger = logger;
            // One AuditHelper exists per service instance; Update initializes it and then reads
            // its collected changes into _umsAuditInfo.
            _auditHelper = new AuditHelper(localizationManager);
        }

        public Task<PagedResultDto<UmsDeviceCommonDto>> GetAll(GetControllerCommonsInput input)
        {
            // Delegates paging and filtering to the base service, restricted to alarm group
            // devices.
            return GetDeviceTypeAll(input, DeviceType.AlarmGroup);
        }

        /// <summary>
        /// Keeps a group only if it passes every active filter. A filter is active when DeviceFlags
        /// &gt; 0, when AssignedAreaNo &gt; 0, or when TimezoneNo &gt;= 0, so a negative TimezoneNo
        /// turns the timezone test off.
        /// </summary>
        [HttpPost]
        public async Task<IList<UmsDeviceMatchedDto>> FindMatchedAlarmGroups(GetMatchedAlarmGroupInput input)
        {
            var output = new List<UmsDeviceMatchedDto>();
            var alarmGroups = await GetDeviceConfigByDeviceType(DeviceType.AlarmGroup);
            foreach (var alarmGroup in alarmGroups)
            {
                // Builds the full view for every group, including the area group and name lookups,
                // so the cost grows with the number of alarm groups.
                var data = await GetAlarmGroupForView(alarmGroup.Id);
                if (input.DeviceFlags > 0)
                {
                    // The group is skipped when GetFeature, given the requested flags and the
                    // group's merged Options, returns zero.
                    if ((TcUtility.GetFeature(input.DeviceFlags, data.Options) != 0) == false)
                        continue;
                }
                // When the view has no AssignedAreas, the area filter is not applied and the group
                // passes this step.
                if (input.AssignedAreaNo > 0 && data.AssignedAreas != null)
                {
                    if (data.AssignedAreas.Any(x => x.Area == input.AssignedAreaNo) == false)
                        continue;
                }
                if (input.TimezoneNo >= 0)
                {
                    if (data.TimezoneNo != input.TimezoneNo)
                        continue;
                }
                // CallerID zero-pads the address to two digits; for example, address 7 named
                // "Lobby" gives "07.Lobby".
                output.Add(new UmsDeviceMatchedDto() { ControllerId = alarmGroup.ControllerId.Value, Address = alarmGroup.Address.Value, Name = alarmGroup.Name, CallerID = data.Address.Value.ToString("D2") + '.' + alarmGroup.Name });
            }
            return output;
        }

        /// <summary>
        /// Uses the same filters as FindMatchedAlarmGroups, but a group is added only when the area
        /// test or the timezone test actually ran and passed. With only DeviceFlags set, or with
        /// both of those tests inactive, the result is empty.
        /// </summary>
        [HttpPost]
        public async Task<IList<UmsDeviceMatchedDto>> FindIncludesAlarmGroups(GetMatchedAlarmGroupInput input)
        {
            var output = new List<UmsDeviceMatchedDto>();
            var alarmGroups = await GetDeviceConfigByDeviceType(DeviceType.AlarmGroup);
            foreach (var alarmGroup in alarmGroups)
            {
                var data = await GetAlarmGroupForView(alarmGroup.Id);
                bool matched = false;
                if (input.DeviceFlags > 0)
                {
                    if ((TcUtility.GetFeature(input.DeviceFlags, data.Options) != 0) == false)
                        continue;
                }
                if (input.AssignedAreaNo > 0 && data.AssignedAreas != null)
                {
                    if (data.AssignedAreas.Any(x => x.Area == input.AssignedAreaNo))
                        matched = true;
                    else
                        continue;
                }
                if (input.TimezoneNo >= 0)
                {
                    if (data.TimezoneNo == input.TimezoneNo)
                        matched = true;
                    else
                        continue;
                }
                // matched stays false unless one of the area or timezone branches above set it.
                if(matched)
                    output.Add(new UmsDeviceMatchedDto() { ControllerId = alarmGroup.ControllerId.Value, Address = alarmGroup.Address.Value, Name = alarmGroup.Name, CallerID = data.Address.Value.ToString("D2") + '.' + alarmGroup.Name });
            }
            return output;
        }

        /// <summary>
        /// Returns null when no device exists for the id. When ConfigData is empty, or deserializes
        /// to null, only Id, Address, ControllerId and Name are filled.
        /// </summary>
        public async Task<AlarmGroupForViewDto> GetAlarmGroupForView(int id)
        {
            var device = await GetDeviceConfig(id);
            if (device != null)
            {
                var output = new AlarmGroupForViewDto
                {
                    Id = device.Id,
                    Address = device.Address.Value,
                    ControllerId = device.ControllerId.Value,
                    Name = device.Name,
                };

                if (!string.IsNullOrEmpty(device.ConfigData))
                {
                    var data = JsonSerializer.Deserialize<ServiceCore.Shared.AlarmGroupData>(device.ConfigData);
                    if (data != null)
                    {
                        // A positive AreaGroup selects area-group mode, where AssignedAreaNo holds
                        // the area group number and the areas come from that group. Otherwise the
                        // single Area field is used.
                        if (data.AreaGroup > 0)
                        {
                            output.AreaGroupUsed = true;
                            output.AssignedAreaNo = data.AreaGroup;
                            // If the area group cannot be found, AssignedAreaName and
                            // AssignedAreas stay unset.
                            var areaGroup = await _areaGroupsAppService.GetAreaGroupForView(new UmsDeviceLinkedInput { ControllerId = device.ControllerId.Value, Address = data.AreaGroup });
                            if (areaGroup != null)
                            {
                                output.AssignedAreaName = areaGroup.Name;
                                output.AssignedAreas = areaGroup.AssignedAreas;
                            }
                        }
                        else
                        {
                            output.AreaGroupUsed = false;
                            output.AssignedAreaNo = data.Area;
                            // In single-area mode the permissions are decoded from
                            // AlarmGroupFlags; for example, flags 2056 (bits 3 and 11) give Arm
                            // and Disarm true, and Reset and Timed false.
                            output.AssignedAreaName = await GetDeviceName(output.ControllerId.Value, data.Area, DeviceType.Area);
                            var assignedArea = new AssignedAreaForViewDto
                            {
                                Area = data.Area,
                                Arm = (data.AlarmGroupFlags & (1 << AlarmGroupArmBit)) != 0,
                                Disarm = (data.AlarmGroupFlags & (1 << AlarmGroupDisarmBit)) != 0,
                                Reset = (data.AlarmGroupFlags & (1 << AlarmGroupResetBit)) != 0,
                                Timed = (data.AlarmGroupFlags & (1 << AlarmGroupTimedBit)) != 0,
                                Name = output.AssignedAreaName
                            };
                            output.AssignedAreas = new List<AssignedAreaForViewDto>();
                            output.AssignedAreas.Add(assignedArea);
                        }
                        // A missing timezone is shown as number 0.
                        output.TimezoneNo = data.TimezoneNo ?? 0;
                        output.TimezoneName = await GetTimezoneName(output.ControllerId.Value, output.TimezoneNo);
                        output.AlternateAlarmGroupNo = data.AlternateAlarmGroup;
                        output.AlternateAlarmGroupName = await GetDeviceName(output.ControllerId.Value, output.AlternateAlarmGroupNo, DeviceType.AlarmGroup);
                        // Rebuilds the DTO's Options value; for example, flags 610 with
                        // UserCategories 3 give 610 | (3 << 16) = 197218.
                        output.Options = data.AlarmGroupFlags | ((uint)data.UserCategories << 16);
                        output.Menus = data.Menus;
                    }
                }
                return output;
            }
            return null;
        }

        /// <summary>
        /// Resolves the device from its controller and address, then reuses the id-based view.
        /// </summary>
        public async Task<AlarmGroupForViewDto> GetAlarmGroupByAddressForView(UmsDeviceLinkedInput input)
        {
            var _filter = new GetDeviceByAddressInput { ControllerId = input.ControllerId, Address = input.Address, DeviceType = DeviceType.AlarmGroup };
            var device = await GetDeviceByAddress(_filter);
            if (device != null)
                return await GetAlarmGroupForView(device.Id);
            return null;
        }

        /// <summary>
        /// In area-group mode this returns the AssignedAreas stored in the area group's own
        /// ConfigData, or an empty list when that group is missing or has no config. In single-area
        /// mode it returns one entry marked Assigned, with its permissions taken from the flag
        /// bits.
        /// </summary>
        private async Task<IList<AssignedArea>> GetAssignedAreas(int controllerId, string configData)
        {
            IList<AssignedArea> assignedAreas = new List<AssignedArea>();
            var data = JsonSerializer.Deserialize<ServiceCore.Shared.AlarmGroupData>(configData);
            if (data.AreaGroup > 0)
            {
                var areaGroup = await GetDeviceConfig(new GetDeviceByAddressInput { ControllerId = controllerId, Address = data.AreaGroup, DeviceType = DeviceType.AreaGroup });
                if (areaGroup != null && !string.IsNullOrEmpty(areaGroup.ConfigData))
                {
                    var agData = JsonSerializer.Deserialize<ServiceCore.Shared.AreaGroupData>(areaGroup.ConfigData);
                    return agData.AssignedAreas;
                }
            }
            else
            {
                var assignedArea = new ServiceCore.Shared.AssignedArea
                {
                    Assigned = true,
                    Area = data.Area,
                    Arm = (data.AlarmGroupFlags & (1 << AlarmGroupArmBit)) != 0,
                    Disarm = (data.AlarmGroupFlags & (1 << AlarmGroupDisarmBit)) != 0,
                    Reset = (data.AlarmGroupFlags & (1 << AlarmGroupResetBit)) != 0,
                    Timed = (data.AlarmGroupFlags & (1 << AlarmGroupTimedBit)) != 0
                };
                assignedAreas.Add(assignedArea);
            }
            return assignedAreas;
        }

        [AbpAuthorize("Pages.CAGs")]
        public async Task<CreateOrEditAlarmGroupDto> GetAlarmGroupForEdit(EntityDto input)
        {
            var device = await GetDeviceConfig(input.Id);
            if (device != null)
            {
                var output = new CreateOrEditAlarmGroupDto();
                output.Id = device.Id;
                output.Address = device.Address.Value;
                output.ControllerId = device.ControllerId.Value;
                output.Name = device.Name;
                if (!string.IsNullOrEmpty(device.ConfigData))
                {
                    // Both branches below replace this list, so it survives only in area-group
                    // mode when GetAreaGroupForEdit returns null.
                    output.AssignedAreas = await GetAssignedAreas(device.ControllerId.Value, device.ConfigData);
                    var data = JsonSerializer.Deserialize<ServiceCore.Shared.AlarmGroupData>(device.ConfigData);
                    if (data != null)
                    {
                        if (data.AreaGroup > 0)
                        {
                            output.AssignedAreaNo = data.AreaGroup;
                            output.AreaGroupUsed = true;
                            var areaGroup = await _areaGroupsAppService.GetAreaGroupForEdit(new UmsDeviceLinkedInput { ControllerId = device.ControllerId.Value, Address = data.AreaGroup });
                            if (areaGroup != null)
                            {
                                output.AssignedAreas = areaGroup.AssignedAreas;
                            }
                        }
                        else
                        {
                            output.AssignedAreaNo = data.Area;
                            output.AreaGroupUsed = false;
                            // The single-area permission bits are also copied to the top-level
                            // Arm, Disarm, Reset and Timed fields, which ProcessAlarmGroupData
                            // reads back on save.
                            output.Arm = (data.AlarmGroupFlags & (1 << AlarmGroupArmBit)) != 0;
                            output.Disarm = (data.AlarmGroupFlags & (1 << AlarmGroupDisarmBit)) != 0;
                            output.Reset = (data.AlarmGroupFlags & (1 << AlarmGroupResetBit)) != 0;
                            output.Timed = (data.AlarmGroupFlags & (1 << AlarmGroupTimedBit)) != 0;
                            var assignedArea = new ServiceCore.Shared.AssignedArea
                            {
                                Assigned = true,
                                Area = data.Area,
                                Arm = output.Arm,
                                Disarm = output.Disarm,
                                Reset = output.Reset,
                                Timed = output.Timed
                            };
                            output.AssignedAreas = new List<AssignedArea>();
                            output.AssignedAreas.Add(assignedArea);
                        }
                        output.TimezoneNo = data.TimezoneNo ?? 0;
                        output.AlternateAlarmGroupNo = data.AlternateAlarmGroup;
                        // Merges the values in the same way as the view, so that saving the DTO
                        // again splits them back into the same two fields.
                        output.Options = data.AlarmGroupFlags | ((uint)data.UserCategories << 16);
                        output.Menus = data.Menus;
                    }
                }
                return output;
            }
            return null;
        }

        [AbpAuthorize("Pages.CAGs")]
        public async Task<CreateOrEditAlarmGroupDto> GetAlarmGroupByAddressForEdit(UmsDeviceLinkedInput input)
        {
            var _filter = new GetDeviceByAddressInput { ControllerId = input.ControllerId, Address = input.Address, DeviceType = DeviceType.AlarmGroup };
            var device = await GetDeviceByAddress(_filter);
            if (device != null)
               return await GetAlarmGroupForEdit(new EntityDto { Id = device.Id });
            return null;
        }

        /// <summary>
        /// Calls AddConfigRecordHandle before anything else. An Id &gt; 0 selects Update, checked
        /// against the Edit permission; anything else selects Create, checked against the Create
        /// permission. A failed permission check ends the call before any write.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditAlarmGroupDto input)
        {
            AddConfigRecordHandle();
            if (input.Id > 0)
            {
                await PermissionChecker.AuthorizeAsync("Pages.CAGs.Edit");
                await Update(input);
            }
            else
            {
                await PermissionChecker.AuthorizeAsync("Pages.CAGs.Create");
                await Create(input);
            }
            // After a create, input.Address holds the address that Create copied back from the
            // device record.
            return input.Address.Value;
        }

        #region Default Records
        [AbpAuthorize("Pages.Controllers.Create")]
        public async Task CreateDefaultAlarmGroups(int controllerId)
        {
            // Address 1 has no assigned area, so it is stored in single-area mode with area 0 and
            // only the user bit (32) in its flags.
            await Create(new CreateOrEditAlarmGroupDto()
            {
                ControllerId = controllerId,
                Address = 1,
                Name = L("NoAccess"),
                Options = (1U << AlarmGroupUserBit)
            });

            // Because AreaGroupUsed is true, ProcessAlarmGroupData stores area group 1 and ignores
            // Arm and Reset; Options is written to the flags as given.
            await Create(new CreateOrEditAlarmGroupDto()
            {
                ControllerId = controllerId,
                Address = 2,
                AlternateAlarmGroupNo = 0,
                AreaGroupUsed = true,
                AssignedAreaNo = 1,
                Arm = true,
                Reset = true,
                Name = L("MasterRASOrDoor"),
                Options = (16740319U),
                Menus = (16777215U)
            });

            await Create(new CreateOrEditAlarmGroupDto()
            {
                ControllerId = controllerId,
                Address = 3,
                AreaGroupUsed = true,
                AssignedAreaNo = 1,
                Arm = true,
                Reset = true,
                Name = L("MasterCodeAccess"),
                Options = (16740319U),
                Menus = (16777215U)
            });
        }
        #endregion

        [AbpAuthorize("Pages.CAGs.Edit")]
        private async Task Update(CreateOrEditAlarmGroupDto input)
        {
            // get existing alarm group
            var alarmGroup = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);
            // When no device exists for the id, nothing is changed and no audit info is produced.
            if(alarmGroup != null)
            {
                var configData = ProcessAlarmGroupData(input);
                var deviceInput = new CreateOrEditDeviceDto() { Type = DeviceType.AlarmGroup, Name = input.Name, ConfigData = configData };
                // The audit helper is initialized with the stored entity before its Name is
                // changed, so it can compare the old values with the new input.
                await _auditHelper.InitAsync(deviceInput, alarmGroup, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Modified);
                _auditHelper.AddDeviceChangesLog(true);
                alarmGroup.Name = input.Name;
                // Stores the device's Uid in the inherited config state, next to the audit data.
                _configUid = alarmGroup.DeviceUid;
                // get existing config
                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == alarmGroup.Id);
                // A missing config row is created fresh and produces no change logs. An existing
                // row is diffed first.
                if (deviceConfig == null)
                {
                    deviceConfig = new DeviceConfig();
                    deviceConfig.DeviceId = alarmGroup.Id;
                    deviceConfig.TenantId = alarmGroup.TenantId;
                }
                else
                {
                    // This must run before ConfigData is overwritten below, so that the helper
                    // still sees the old flag values.
                    _auditHelper.HandleAllAlarmGroupFlags(deviceInput, alarmGroup, deviceConfig);
                    _auditHelper.AddChangeLogs(deviceConfig);
                }
                deviceConfig.ConfigData = configData;
                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
                _umsAuditInfo = _auditHelper.GetUmsAuditInfo();
            }
        }

        /// <summary>
        /// Creates the base device record first, because the config row needs its id.
        /// </summary>
        [AbpAuthorize("Pages.CAGs.Create")]
        private async Task Create(CreateOrEditAlarmGroupDto input)
        {
            var deviceInput = new CreateOrEditDeviceDto() { Address = input.Address, ParentId = input.ControllerId, Type = DeviceType.AlarmGroup, Name = input.Name };
            var deviceId = await Create(deviceInput);
            // Copies back the address held by deviceInput after the base Create, so that
            // ProcessAlarmGroupData and CreateOrEdit's return value use it.
            input.Address = deviceInput.Address;
            input.Id = deviceId;
            // build device config
            var deviceConfig = new DeviceConfig();
            deviceConfig.DeviceId = deviceId;
            deviceConfig.TenantId = AbpSession.TenantId;
            deviceConfig.ConfigData = ProcessAlarmGroupData(input);
            await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
        }

        /// <summary>
        /// Returns null when Address is null. Otherwise it serializes an AlarmGroupData built from
        /// the DTO, and the read paths reverse this mapping.
        /// </summary>
        public static string ProcessAlarmGroupData(CreateOrEditAlarmGroupDto input)
        {
            if (input.Address == null)
                return null;

            ServiceCore.Shared.AlarmGroupData data = new ServiceCore.Shared.AlarmGroupData();
            // The byte cast keeps only the low 8 bits, so a timezone of 300 would be stored as 44.
            data.TimezoneNo = (byte)input.TimezoneNo;
            data.AlternateAlarmGroup = input.AlternateAlarmGroupNo;
            // The full Options value, including bits 16 and up, is kept here. UserCategories also
            // gets bits 16–23 on their own; for example, 197218 gives 3.
            data.AlarmGroupFlags = input.Options;
            data.UserCategories = (byte)(input.Options >> 16);
            data.Menus = input.Menus;
            // Both fields start at 0, so only the selected mode is stored. A null AssignedAreaNo
            // leaves both at 0, which later reads back as single-area mode with area 0.
            data.Area = 0;
            data.AreaGroup = 0;
            if (input.AssignedAreaNo != null)
            {
                if (input.AreaGroupUsed)
                {
                    data.AreaGroup = (byte)input.AssignedAreaNo;
                }
                else
                {
                    data.Area = (byte)input.AssignedAreaNo;
                    // In single-area mode, the Reset, Arm, Disarm and Timed booleans decide bits
                    // 2, 3, 11 and 14, whatever those bits were in Options.
                    data.AlarmGroupFlags = BitUtils.UpdateBit(data.AlarmGroupFlags, AlarmGroupResetBit, input.Reset);
                    data.AlarmGroupFlags = BitUtils.UpdateBit(data.AlarmGroupFlags, AlarmGroupArmBit, input.Arm);
                    data.AlarmGroupFlags = BitUtils.UpdateBit(data.AlarmGroupFlags, AlarmGroupDisarmBit, input.Disarm);
                    data.AlarmGroupFlags = BitUtils.UpdateBit(data.AlarmGroupFlags, AlarmGroupTimedBit, input.Timed);
                }
            }
            return JsonSerializer.Serialize(data);
        }

        /// <summary>
        /// Removal is handled by the base DeleteConfigRecord.
        /// </summary>
        [AbpAuthorize("Pages.CAGs.Delete")]
        public async Task Delete(EntityDto input)
        {
            await DeleteConfigRecord(input.Id);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<int> GetNextAvailableNumber(int controllerId)
        {
            // Searches up to 255 addresses; a result of 0 means none is free and is turned into a
            // user-facing error.
            var nextAvailableNumber = await GetNextAvailableDeviceNumber(controllerId, DeviceType.AlarmGroup, /*AlarmGroupAreaNumberBit*/ 11, /*max*/ 255);
            // warn the user if the result is 0
            if (nextAvailableNumber == 0)
                throw new UserFriendlyException((int)ExceptionErrorCode.HasExceededMaximumNumberOfRecords, L("UnableToAllocateAlarmGroup"));
            return nextAvailableNumber;
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<UmsDeviceCountDto> GetDeviceCount(int controllerId)
        {
            var used = await DeviceCount(controllerId, DeviceType.AlarmGroup);
            // Total is fixed at 255, matching the maximum used when allocating numbers.
            return new UmsDeviceCountDto { Total = 255, Used = used };
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<UmsDeviceLinkedDto> GetDeviceLinked(int id)
        {
            // Resolves the alarm group by id, then counts the records that link to it.
            var alarmGroup = await GetDeviceCommonDto(id);
            return await FindDeviceLinked(alarmGroup);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override Task<UmsDeviceLinkedDto> GetDeviceLinkedByAddress(UmsDeviceLinkedInput input)
        {
            // Id is not needed here, because FindDeviceLinked reads only ControllerId and Address.
            var alarmGroup = new UmsDeviceCommonDto { ControllerId = input.ControllerId, DeviceType = DeviceType.AlarmGroup, Address = input.Address };
            return FindDeviceLinked(alarmGroup);
        }

        /// <summary>
        /// Lists and counts every alarm group whose AlternateAlarmGroup equals this address. It
        /// also adds to the count, without listing them, the controller access groups on the same
        /// controller whose key maps to this address.
        /// </summary>
        private async Task<UmsDeviceLinkedDto> FindDeviceLinked(UmsDeviceCommonDto alarmGroup)
        {
            var alarmGroups = await GetDeviceConfigByDeviceType(DeviceType.AlarmGroup);
            var output = new UmsDeviceLinkedDto { DeviceDetailLinkInfos = new List<UmsDeviceCommonDto>() };
            foreach (var ag in alarmGroups)
            {
                if (!string.IsNullOrEmpty(ag.ConfigData))
                {
                    var data = JsonSerializer.Deserialize<ServiceCore.Shared.AlarmGroupData>(ag.ConfigData);
                    if (
                        data.AlternateAlarmGroup == alarmGroup.Address
                        )
                    {
                        output.LinkedCount++;
                        output.DeviceDetailLinkInfos.Add(new UmsDeviceCommonDto { Id = ag.Id, Address = ag.Address.Value, Name = ag.Name, DeviceType = ag.DeviceType });
                    }
                }
            }

            // Scopes the access group query to the session tenant for the duration of the using
            // block.
            using (_unitOfWorkManager.Current.SetTenantId(AbpSession.TenantId))
            {
                // Loads every access group on the controller; the key-to-address test then runs in
                // memory over that list.
                var cags = _mellalioRepository.GetAllList(x => x.ControllerId == alarmGroup.ControllerId);
                cags.ForEach(x =>
                {
                    if (TcUtility.GetMELLALIOAlarmGroup(x.MELLALIOUniqueKey) == alarmGroup.Address)
                        output.LinkedCount++;
                });
            }

            return output;
        }
    }
}
