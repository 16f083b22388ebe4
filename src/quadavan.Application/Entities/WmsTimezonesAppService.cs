/*
 * Manages timezones, each stored as a Device row of type Timezone plus a DeviceConfig row whose
 * ConfigData holds the timezone's segments as serialized JSON. CreateOrEdit sends the request to
 * Create or Update based on the incoming Id. After a create it raises an "added" audit event and,
 * when a panel is given, adds the new timezone to that controller's assignment list. Update
 * records name, region and segment differences in a UmsAuditInfo, then saves the config. A handler
 * on the unit of work's Completed event sends the config request and the audit log after the work
 * commits. The call path shares state through instance fields (_globalTimezoneUid, _umsAuditInfo,
 * _userId, _operatorRegionId, _unableToAssignToControllers), so these fields must be set before
 * the handler runs or CreateOrEdit builds its response.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using quadavan.Auditing;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{

    [AbpAuthorize("Pages.Timezones", "Pages.Controllers")]
    public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
    {
        private readonly ILogger<WmsTimezonesAppService> _logger;
        private readonly IWmsDevicesAppService _devicesAppService;
        private readonly IRepository<TimezoneHolidayLink> _tzLinkRepository;
        private List<SendConfigMsg> _configMsgs;
        /// <summary>
        /// Holds the global UID of the timezone being updated; the Completed handler reads it after
        /// commit and sends a config request only when it is non-empty.
        /// </summary>
        private string _globalTimezoneUid;
        /// <summary>
        /// Chooses between ModifiedSuccess and Success in CreateOrEdit's response; Create resets it
        /// to false for each new timezone.
        /// </summary>
        private bool _unableToAssignToControllers;
        private int _timezoneId;

        /// <summary>
        /// Passes DeviceType.Timezone to the base type, which fixes the device kind the shared list
        /// logic works with.
        /// </summary>
        public WmsTimezonesAppService(IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IServicePermissionManager servicePermissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            ILogger<WmsTimezonesAppService> logger,
            IListAppService listAppService,
            IWmsDevicesAppService devicesAppService,
            IRepository<CustomMap> customMapRepository,
            IRepository<Site> siteRepository,
            IServiceResourceManager serviceResourceManager,
            IRepository<TimezoneHolidayLink> tzLinkRepository,
            IWmsRegionsAppService regionsAppService
            )
            : base(listAppService, deviceRepository, customMapRepository, siteRepository, tzLinkRepository, logger, DeviceType.Timezone)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _servicePermissionManager = servicePermissionManager;
            _logger = logger;
            _devicesAppService = devicesAppService;
            _tzLinkRepository = tzLinkRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _serviceResourceManager = serviceResourceManager;
            _regionsAppService = regionsAppService;
        }

        public async Task<TimezoneForEditDto> GetTimezoneForEdit(EntityDto input)
        {
            // A null result here means no timezone config was found, and the method returns null
            // instead of a DTO.
            var deviceConfigDto = await GetDeviceConfig(input.Id);

            if (deviceConfigDto != null)
            {
                var timezoneForEdit = new TimezoneForEditDto
                {
                    Id = deviceConfigDto.Id,
                    Name = deviceConfigDto.Name,
                    RegionId = deviceConfigDto.RegionId,
                };

                // A blank ConfigData leaves Segments at the DTO's default, so a timezone saved
                // without config still loads for editing.
                if (!deviceConfigDto.ConfigData.IsNullOrWhiteSpace())
                {
                    // ConfigData uses the same TimezoneData JSON shape that
                    // ConvertDtoToTimezoneData writes, so the two round-trip.
                    var tzData = JsonSerializer.Deserialize<TimezoneData>(deviceConfigDto.ConfigData);
                    timezoneForEdit.Segments = tzData.Segments;
                }

                return timezoneForEdit;
            }

            return null;
        }

        /// <param name="input"> 
        /// If input.id = null or 0, Create timezone else Update</param>  
        /// <returns>TimezoneId</returns>
        public async Task<ApiResponse> CreateOrEdit(CreateOrEditTimezoneDto input)
        {
            // Id is nullable, so null, zero or a negative Id all take the create branch.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                // Create writes the newly inserted id back into input.Id, which is what makes
                // input.Id.Value usable in the event and assignment steps below.
                await Create(input);
                _userId = (int)GetCurrentUser().Id;
                // The operator's regions are resolved into one internally generated region, which
                // is used as the region on the audit event and on the controller assignment.
                var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
                _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);
                await RaiseDbActionEventAsync(DeviceType.Timezone, DbActionType.Added, input.Id.Value, input.Name, _operatorRegionId);

                // If input.Panelid is not null or 0, assign the newly created timezone to the controller
                var panelId = input.PanelId;
                if (panelId.HasValue && panelId.Value != 0)
                {
                    // The existing assignments are read first because the whole list is
                    // resubmitted, not just the addition. For example, if the controller already
                    // holds timezones 3 and 7 and the new id is 12, the submitted Devices list is
                    // [3, 7, 12].
                    var controllerTimezones = await GetControllerTimezones(new EntityDto { Id = panelId.Value });
                    var assignedDevices = new List<int>();
                    foreach (var assignedTimezone in controllerTimezones.Timezones)
                    {
                        assignedDevices.Add(assignedTimezone.DeviceIdOrRelayNo);
                    }
                    assignedDevices.Add(input.Id.Value);

                    var assignTimezonesDto = new ControllerTimezonesForEditDto
                    {
                        ControllerId = panelId.Value,
                        Devices = assignedDevices,
                        Address = input.Address,
                        DbActionType = DbActionType.Added,
                        RegionIdInAuditLog = _operatorRegionId
                    };

                    // Runs with DbActionType.Added so the controller change is audited as an
                    // addition under the operator's region.
                    await CreateOrUpdateControllerTimezones(assignTimezonesDto);
                }
            }

            var result = new ApiResponse
            {
                StatusCode = _unableToAssignToControllers ? StatusCode.ModifiedSuccess : StatusCode.Success
            };
            // On the update path input.Id is the caller's id; on the create path it is the id
            // Create assigned.
            result.ReturnValue = input.Id.Value;
            if (_unableToAssignToControllers)
            {
                result.Message = "UnableToAssignToControllers";
            }
            return result;
        }

        [AbpAuthorize("Pages.Timezones.Edit")]
        private async Task Update(CreateOrEditTimezoneDto input)
        {
            // The explicit permission check enforces Pages.Timezones.Edit inside the call itself.
            await PermissionChecker.AuthorizeAsync("Pages.Timezones.Edit");

            // The handler is registered before any data changes and runs only after the unit of
            // work completes. It reads _globalTimezoneUid and _umsAuditInfo as they stand at that
            // point, so both must be filled in before this method returns.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (!string.IsNullOrEmpty(_globalTimezoneUid))
                {
                    await CardHolderServiceClient.UpdateMellalioConfigRequestAsync(_globalTimezoneUid, ConfigCommand.Create);
                }

                await SendAuditLog();
            };

            var timezone = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);
            if (timezone != null)
            {
                // The UID is built before the audit info so that it can serve as the audit event's
                // EventUid.
                _globalTimezoneUid = UidHelper.BuildDeviceUid(DeviceType.GlobalTimezone, 0, input.Id.Value);
                _userId = (int)GetCurrentUser().Id;
                var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
                _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

                _umsAuditInfo = new UmsAuditInfo()
                {
                    OperatorId = _userId,
                    DeviceName = input.Name,
                    EventUid = _globalTimezoneUid,
                    DeviceType = DeviceType.Timezone,
                    DbActionType = DbActionType.Modified,
                    RegionId = _operatorRegionId,
                    ChangeLogs = new List<ChangeLog>()
                };

                // The controller id is attached to the audit record only for a non-zero panel.
                if (input.PanelId.HasValue && input.PanelId.Value != 0)
                {
                    _umsAuditInfo.ControllerId = input.PanelId.Value;
                }

                // Name change log
                AddDeviceNameChangeLog(input.Name, timezone);

                // Region change log
                AuditHelper.AddRegionChangeLog(input.RegionId, timezone.RegionId, _umsAuditInfo);
                // The change log above is taken before the region is overwritten, so it still sees
                // the old value.
                timezone.RegionId = input.RegionId;

                // DeviceConfig query
                DeviceConfig? timezoneDeviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == timezone.Id);

                // A timezone with no config row gets a fresh one. No segment change logs are
                // written in that case, because there are no stored segments to compare against.
                if (timezoneDeviceConfig == null)
                {
                    timezoneDeviceConfig = new DeviceConfig();
                    timezoneDeviceConfig.DeviceId = timezone.Id;
                    timezoneDeviceConfig.TenantId = timezone.TenantId;
                }
                else
                {
                    // DeviceConfig Timezone data change log
                    DoConfigDataChangeLogs(input, timezoneDeviceConfig);
                }

                // The stored JSON is replaced entirely by the incoming segments; segments are not
                // merged.
                timezoneDeviceConfig.ConfigData = ConvertDtoToTimezoneData(input);

                // Create the 256-bit UID to represent the device globally
                _globalTimezoneUid = UidHelper.BuildDeviceUid(DeviceType.GlobalTimezone, 0, input.Id.Value);
                await _deviceConfigRepository.InsertOrUpdateAsync(timezoneDeviceConfig);
            }
        }

        /// <summary>
        /// Compares the stored segments with the incoming ones through ChangesTracker using
        /// AreEqual. It adds one "TimezoneSegment" change log per added, removed or changed
        /// segment, with "None" marking the side that has no segment.
        /// </summary>
        private void DoConfigDataChangeLogs(CreateOrEditTimezoneDto input, DeviceConfig deviceConfig)
        {
            if (deviceConfig != null && !string.IsNullOrEmpty(deviceConfig.ConfigData))
            {
                // Segment diffs are written only when the existing config deserializes to a
                // non-null TimezoneData.
                var timezoneDeviceConfigData = JsonSerializer.Deserialize<TimezoneData>(deviceConfig.ConfigData);

                if (timezoneDeviceConfigData != null)
                {
                    ChangesTracker<TimezoneSegment, TimezoneSegment> segmentTracker =
                            new ChangesTracker<TimezoneSegment, TimezoneSegment>(timezoneDeviceConfigData.Segments, input.Segments, AreEqual);

                    var addedSegments = segmentTracker.GetAddedItemsList();
                    if (addedSegments != null)
                    {
                        foreach (var addedSegment in addedSegments)
                        {
                            _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                            {
                                Field = "TimezoneSegment",
                                Old = "None",
                                New = AuditHelper.ConvertSegmentToString(addedSegment)
                            });
                        }
                    }

                    var removedSegments = segmentTracker.GetRemovedItemsList();
                    if (removedSegments != null)
                    {
                        foreach (var removedSegment in removedSegments)
                        {
                            _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                            {
                                Field = "TimezoneSegment",
                                Old = AuditHelper.ConvertSegmentToString(removedSegment),
                                New = "None"
                            });
                        }
                    }

                    var updatedSegments = segmentTracker.GetUpdatedItemsList();
                    // Each updated item pairs the old segment (Item1) with the new one (Item2),
                    // giving a single before/after log entry.
                    foreach (var updatedSegment in updatedSegments)
                    {
                        _umsAuditInfo.ChangeLogs.Add(new ChangeLog
                        {
                            Field = "TimezoneSegment",
                            Old = AuditHelper.ConvertSegmentToString(updatedSegment.Item1),
                            New = AuditHelper.ConvertSegmentToString(updatedSegment.Item2)
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Two null segments count as equal and a single null counts as different. Otherwise all
        /// six fields must match, so a change in time, days or holiday types alone still counts as
        /// an update.
        /// </summary>
        private bool AreEqual(TimezoneSegment a, TimezoneSegment b)
        {
            if (a is null && b is null)
                return true;
            if (a is null || b is null)
                return false;

            return a.StartHour == b.StartHour &&
                a.StartMinute == b.StartMinute &&
                a.EndHour == b.EndHour &&
                a.EndMinute == b.EndMinute &&
                a.SegmentDays == b.SegmentDays &&
                a.HolidayTypes == b.HolidayTypes;
        }

        /// <summary>
        /// Wraps the input segments in TimezoneData so that they serialize in the shape
        /// GetTimezoneForEdit and DoConfigDataChangeLogs deserialize.
        /// </summary>
        private string ConvertDtoToTimezoneData(CreateOrEditTimezoneDto input)
        {
            var timezoneData = new TimezoneData
            {
                Segments = input.Segments
            };

            return JsonSerializer.Serialize(timezoneData);
        }

        [AbpAuthorize("Pages.Timezones.Create")]
        private async Task Create(CreateOrEditTimezoneDto input)
        {
            // Enforces Pages.Timezones.Create within the call.
            await PermissionChecker.AuthorizeAsync("Pages.Timezones.Create");

            _userId = (int)GetCurrentUser().Id;
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);

            // When the input has no region, the timezone takes a region derived from the
            // operator's regions. CreationTime uses local server time.
            var device = new Device
            {
                CreationTime = DateTime.Now,
                Type = DeviceType.Timezone,
                RegionId = input.RegionId != null ? input.RegionId : await GetOperatorSingleRegionId(regionIds),//default
                Name = input.Name
            };

            // The tenant is copied only when the session has one, and it is then reused for the
            // config row below.
            if (AbpSession.TenantId.HasValue)
            {
                device.TenantId = AbpSession.TenantId;
            }

            // Assigning the generated id back to input lets CreateOrEdit, the config row and the
            // copy step all use the new timezone's id.
            var insertedId = await _deviceRepository.InsertAndGetIdAsync(device);
            input.Id = insertedId;

            var timezoneDeviceConfig = new DeviceConfig();
            timezoneDeviceConfig.DeviceId = insertedId;
            timezoneDeviceConfig.TenantId = device.TenantId;
            timezoneDeviceConfig.ConfigData = ConvertDtoToTimezoneData(input);

            await _deviceConfigRepository.InsertOrUpdateAsync(timezoneDeviceConfig);
            _unableToAssignToControllers = false;

            // Copies data from an existing entity only when a source id was supplied and the
            // insert produced a positive id.
            if (input.CopyEntityId > 0 && insertedId > 0)
            {
                await this.AddTimezoneFromControllerToAnother(input.CopyEntityId, insertedId);
            }
        }

        /// <summary>
        /// Delegates with true to mark an assignment, passing the user and region explicitly
        /// because a background run has no request context to resolve them from.
        /// </summary>
        public Task AssignSelectedTimezonesToDeviceBackground(ControllerTimezonesForEditDto assignTimezonesDto, int userId, int operatorRegionId)
        {
            return UpdateControllerTimezones(assignTimezonesDto, true, userId, operatorRegionId);
        }

        /// <summary>
        /// The same path as assignment, with false to mark removal.
        /// </summary>
        public Task UnassignSelectedTimezonesToDeviceBackground(ControllerTimezonesForEditDto assignTimezonesDto, int userId, int operatorRegionId)
        {
            return UpdateControllerTimezones(assignTimezonesDto, false, userId, operatorRegionId);
        }

        /// <summary>
        /// Returns the per-model timezone limit: 2000 for NAC models, 24 for UR100 and 63 for every
        /// other model.
        /// </summary>
        public static int GetMaxTimezoneAllowed(PanelModel panelModel)
        {
            int maxTimezone = 63;
            if (TcUtility.IsNACModel(panelModel))
            {
                maxTimezone = 2000;
            }
            else if (panelModel == PanelModel.UR100)
            {
                maxTimezone = 24;
            }
            return maxTimezone;
        }

        /// <summary>
        /// Looks up the controller-local timezone device by a UID built from the controller id and
        /// slot address. If it is missing, the device is created under that controller. If it
        /// exists, its Address is updated to the assigned DeviceIdOrRelayNo. Either way the device
        /// id is returned.
        /// </summary>
        private async Task<int> GetSoftTimezoneDeviceId(int controllerId, AssignedTimezone assignedTz)
        {
            var softTzUid = UidHelper.BuildDeviceUid(DeviceType.Timezone, controllerId, assignedTz.Address);
            var softTzDevice = await _deviceRepository.FirstOrDefaultAsync(x => x.Identity == softTzUid);
            if (softTzDevice == null)
            {
                softTzDevice = new Device
                {
                    Address = assignedTz.DeviceIdOrRelayNo,
                    Name = $"Soft timezone {assignedTz.Address}",
                    Type = DeviceType.Timezone,
                    Identity = softTzUid,
                    ParentId = controllerId
                };
                // The id returned by the insert is stored on the entity so that both branches
                // return it the same way.
                softTzDevice.Id = await _deviceRepository.InsertOrUpdateAndGetIdAsync(softTzDevice);
            }
            else
            {
                softTzDevice.Address = assignedTz.DeviceIdOrRelayNo;
                await _deviceRepository.UpdateAsync(softTzDevice);
            }

            return softTzDevice.Id;
        }

        /// <summary>
        /// Joins timezone links to devices, keeps the links whose DeviceId equals input.Id, and
        /// returns each link's controller together with its RecordNo as the address slot.
        /// </summary>
        public async Task<List<UmsDeviceLinkedInput>> GetAssignedControllers(EntityDto input)
        {
            return await (from link in _tzLinkRepository.GetAll()
                    join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                    select new { link, dev })
                    .Where(h => h.link.DeviceId == input.Id)
                    .Select(h => new UmsDeviceLinkedInput()
                    {
                        ControllerId = (int)(h.link.ControllerId),
                        Address = (int)h.link.RecordNo
                    })
                    .ToListAsync();
        }
    }



}
