/*
 * Manages floor groups, which are devices of type FloorGroup under a controller whose assigned
 * floors and timezones are kept as FloorGroupData JSON in a separate DeviceConfig row. Reads join
 * each device to its config row, deserialize the JSON and either match it against requested floors
 * or expand it into view and edit DTOs. CreateOrEdit calls AddConfigRecordHandle, then dispatches
 * to Update or Create. Update drives the audit helper and fills the shared _configUid and
 * _umsAuditInfo state. Numbering is limited to 1–128 per controller, and link counts come from
 * access-group keys that encode a floor group number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using quadavan.Auditing;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Abp.UI;
using NUglify.Helpers;

using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public class FloorGroupsAppService : quadavanDeviceTimezoneServiceBase, IFloorGroupsAppService
    {

        /// <summary>
        /// Access-group records read only by FindDeviceLinked, which counts how many of a
        /// controller's groups point at a floor group.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        /// <summary>
        /// One helper instance per service, reused by every Update call; InitAsync must run before
        /// its logging and GetUmsAuditInfo calls.
        /// </summary>
        private DoorGroupAuditHelper _doorGroupAuditHelper;

        public FloorGroupsAppService(IRepository<Device> deviceRepository
            , IRepository<DeviceConfig> deviceConfigRepository
            , IUnitOfWorkManager unitOfWorkManager
            , IRepository<TimezoneHolidayLink> tzLinkRepository
            , Abp.Localization.ILocalizationManager localizationManager
            , IRepository<ControllerAccessGroup> mellalioRepository
            )
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _tzLinkRepository = tzLinkRepository;
            _mellalioRepository = mellalioRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _doorGroupAuditHelper = new DoorGroupAuditHelper(localizationManager, false);
        }

        public Task<PagedResultDto<UmsDeviceCommonDto>> GetAll(GetControllerCommonsInput input)
        {
            return GetDeviceTypeAll(input, DeviceType.FloorGroup);
        }

        [HttpPost]
        public async Task<IList<UmsDeviceMatchedDto>> FindMatchedFloorGroups(GetMatchedFloorGroupInput input)
        {
            // The inner join drops floor groups that have no DeviceConfig row, so they can never
            // be matched.
            var list = await _deviceRepository.GetAll()
                .Join(_deviceConfigRepository.GetAll(), dev => dev.Id, cfg => cfg.DeviceId, (dev, cfg) => new { dev, cfg })
                .Where(x => x.dev.ParentId == input.ControllerId && x.dev.Type == DeviceType.FloorGroup)
                .Select(x => new UmsDeviceConfigCommon
                {
                    Name = x.dev.Name,
                    Id = x.dev.Id,
                    Address = x.dev.Address,
                    ControllerId = x.dev.ParentId,
                    ConfigData = x.cfg.ConfigData
                }).ToListAsync();
            var result = new List<UmsDeviceMatchedDto>();
            foreach (var dev in list)
            {
                if (string.IsNullOrEmpty(dev.ConfigData)) continue;
                var cs = JsonSerializer.Deserialize<FloorGroupData>(dev.ConfigData);
                // A group whose JSON has no floor list is never reported.
                if (cs.AssignedFloors == null)
                {
                    continue;
                }
                var exactMatched = true;
                // Each requested floor must be present in the group, either with the same ItemNo
                // and Timezone or, failing that, with a timezone within DeltaTimeMinute. For
                // example, requested floor 3 with timezone 5 against group floor 3 with timezone 7
                // and a delta of 10 leads to CompareTimezone(controller, 5, 7, 10).
                foreach (var inputParam in input.AssignedFloors)
                {
                    // The first floor that fails ends the scan and leaves exactMatched false.
                    if (!exactMatched) break;
                    exactMatched = cs.AssignedFloors
                        .Any(x => x.ItemNo == inputParam.ItemNo &&
                        x.Timezone == inputParam.Timezone);
                    // The loop moves on with the current value in three cases: an exact hit stays
                    // true, a zero delta leaves a mismatch false, and a floor number missing from
                    // the group stays false.
                    if (exactMatched ||
                       input.DeltaTimeMinute == 0 || //do not allow matched by delta time
                       !cs.AssignedFloors.Any(x => x.ItemNo == inputParam.ItemNo))
                    {
                        continue;
                    }
                    // First cannot throw here because the condition above has already proved that
                    // an entry with this ItemNo exists.
                    var floor = cs.AssignedFloors.First(x => x.ItemNo == inputParam.ItemNo);
                    // Timezone 0 and soft-range timezones on either side are excluded from delta
                    // matching, so only exact equality can accept them.
                    if (TcUtility.IsSoftTimezoneRange(inputParam.Timezone) ||
                        inputParam.Timezone == 0 ||
                        TcUtility.IsSoftTimezoneRange(floor.Timezone) ||
                        floor.Timezone == 0)
                        exactMatched = false;
                    else
                        exactMatched = await CompareTimezone(input.ControllerId,
                          inputParam.Timezone, floor.Timezone, input.DeltaTimeMinute);
                }
                if (exactMatched)
                {
                    // Every requested floor was found, so equal counts rule out groups that hold
                    // extra floors. For example, a request for {1,2} against a group {1,2,3} fails
                    // here. With an empty request, only groups whose floor list is also empty
                    // match.
                    exactMatched = input.AssignedFloors.Count == cs.AssignedFloors.Count;
                }
                if (exactMatched)
                {
                    result.Add(new UmsDeviceMatchedDto
                    {
                        Id = dev.Id,
                        ControllerId = dev.ControllerId,
                        Address = dev.Address,
                        ExactMatched = exactMatched,
                        Name = dev.Name
                    });
                }
            }
            return result;
        }
        [HttpPost]
        public async Task<IList<UmsDeviceMatchedDto>> FindIncludesFloorGroups(GetMatchedFloorGroupInput input)
        {
            // Loads the same candidate set as FindMatchedFloorGroups, but the test runs the other
            // way: each of the group's floors is checked against the request.
            var list = await _deviceRepository.GetAll()
                .Join(_deviceConfigRepository.GetAll(), dev => dev.Id, cfg => cfg.DeviceId, (dev, cfg) => new { dev, cfg })
                .Where(x => x.dev.ParentId == input.ControllerId && x.dev.Type == DeviceType.FloorGroup)
                .Select(x => new UmsDeviceConfigCommon
                {
                    Name = x.dev.Name,
                    Id = x.dev.Id,
                    Address = x.dev.Address,
                    ControllerId = x.dev.ParentId,
                    ConfigData = x.cfg.ConfigData
                }).ToListAsync();

            // Compares floor numbers only and ignores timezones.
            bool SameFloor(AssignedItemTimzone floor)
            {
                return input.AssignedFloors.Any(a => a.ItemNo == floor.ItemNo);
            }

            // Looks up the requested entry with the same ItemNo. It returns false when there is
            // none, or when either timezone is 0 or in the soft range; otherwise it defers to
            // CompareTimezone with the request's delta.
            async Task<bool> ReallySameFloor(AssignedItemTimzone floor)
            {
                var inputParam = input.AssignedFloors.FirstOrDefault(a => a.ItemNo == floor.ItemNo);
                if (inputParam == null)
                    return false;
                if (TcUtility.IsSoftTimezoneRange(inputParam.Timezone) ||
                       inputParam.Timezone == 0 ||
                       TcUtility.IsSoftTimezoneRange(floor.Timezone) ||
                       floor.Timezone == 0)
                    return false;

                return await CompareTimezone(input.ControllerId,
                   inputParam.Timezone, floor.Timezone, input.DeltaTimeMinute);
            }

            var result = new List<UmsDeviceMatchedDto>();
            foreach (var dev in list)
            {
                if (string.IsNullOrEmpty(dev.ConfigData)) continue;
                var cs = JsonSerializer.Deserialize<FloorGroupData>(dev.ConfigData);
                if (cs.AssignedFloors == null)
                {
                    continue;
                }
                bool exactMatched = true;
                // The group's floors drive this loop, so a group whose floor list is empty passes
                // and is reported.
                foreach (var assigned in cs.AssignedFloors)
                {
                    if (!exactMatched)
                        break;
                    // Because SameFloor checks only ItemNo, a group is accepted when each of its
                    // floor numbers appears in the request, whatever the timezones.
                    exactMatched = SameFloor(assigned);
                    if (!exactMatched)
                    {
                        exactMatched = await ReallySameFloor(assigned);
                    }
                }
                if (exactMatched)
                {
                    result.Add(new UmsDeviceMatchedDto
                    {
                        Id = dev.Id,
                        ControllerId = dev.ControllerId,
                        Address = dev.Address,
                        ExactMatched = exactMatched,
                        Name = dev.Name
                    });
                }
            }
            return result;
        }

        public async Task<FloorGroupForViewDto> GetFloorGroupForView(int id)
        {
            var floorGroup = await GetDeviceConfig(id);
            if (floorGroup == null)
            {
                return null;
            }
            var output = ObjectMapper.Map<FloorGroupForViewDto>(floorGroup);

            // The list is always created, so callers get an empty list rather than null when the
            // config is empty.
            output.AssignedFloors = new List<AssignedFloorForViewDto>();
            if (!string.IsNullOrEmpty(floorGroup.ConfigData))
            {
                var floors = GetAssignedFloors(floorGroup.ConfigData);
                // Floor names and timezone names are fetched one await at a time, in floor order,
                // using the group's controller id.
                foreach (var x in floors)
                {
                    output.AssignedFloors.Add(new AssignedFloorForViewDto
                    {
                        ItemNo = x.ItemNo,
                        FloorName = await GetDeviceName(output.ControllerId.Value, x.ItemNo, DeviceType.Floor),
                        Timezone = x.Timezone,
                        TzName = await GetTimezoneName(output.ControllerId.Value, x.Timezone)
                    });
                }
            }
            return output;
        }

        public async Task<FloorGroupForViewDto> GetFloorGroupByAddressForView(GetFloorGroupInput input)
        {
            // Translates the controller and floor-group number into a device lookup, then reuses
            // the id-based view path.
            var dev = new GetDeviceByAddressInput()
            {
                ControllerId = input.ControllerId,
                Address = input.FloorGroupNo,
                DeviceType = DeviceType.FloorGroup
            };
            var common = await GetDeviceByAddress(dev);
            if (common != null)
            {
                return await GetFloorGroupForView(common.Id);
            }
            return null;
        }

        /// <summary>
        /// Copies ItemNo and Timezone into new objects. If the JSON deserializes to null, the
        /// result is an empty list.
        /// </summary>
        private IList<AssignedItemTimzone> GetAssignedFloors(string configData)
        {
            var assignedFloors = new List<AssignedItemTimzone>();
            var floorGroupData = JsonSerializer.Deserialize<FloorGroupData>(configData);
            if (floorGroupData != null)
            {
                floorGroupData.AssignedFloors.ForEach(x => assignedFloors.Add(new AssignedItemTimzone()
                {
                    ItemNo = x.ItemNo,
                    Timezone = x.Timezone
                }));
            }
            return assignedFloors;
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs)]
        public async Task<CreateOrEditFloorGroupDto> GetFloorGroupForEdit(EntityDto input)
        {
            var deviceOutput = await GetDeviceConfig(input.Id);
            if (deviceOutput != null)
            {
                var output = new CreateOrEditFloorGroupDto()
                {
                    Id = deviceOutput.Id,
                    Name = deviceOutput.Name,
                    Address = deviceOutput.Address.Value,
                    ControllerId = deviceOutput.ControllerId.Value,
                };
                // AssignedFloors is left unset when the device has no config text.
                if (!string.IsNullOrEmpty(deviceOutput.ConfigData))
                {
                    output.AssignedFloors = GetAssignedFloors(deviceOutput.ConfigData);
                }
                return output;
            }
            return null;
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs)]
        public async Task<CreateOrEditFloorGroupDto> GetFloorGroupByAddressForEdit(GetFloorGroupInput input)
        {
            var dev = new GetDeviceByAddressInput()
            {
                ControllerId = input.ControllerId,
                Address = input.FloorGroupNo,
                DeviceType = DeviceType.FloorGroup
            };
            var common = await GetDeviceByAddress(dev);
            if (common != null)
            {
                // Goes through GetFloorGroupForEdit, so the same permission attribute and
                // empty-config handling apply.
                return await GetFloorGroupForEdit(new EntityDto { Id = common.Id });
            }
            return null;
        }

        public async Task<int> CreateOrEdit(CreateOrEditFloorGroupDto input)
        {
            // Runs before either branch, so create and update both go through the config-record
            // handling.
            AddConfigRecordHandle();
            // A positive Id selects an update; zero or a negative value creates a new floor group.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
            // For a create, this is the address that Create copied back from device creation; for
            // an update, it is the address the caller sent.
            return input.Address.Value;
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs_Edit)]
        private async Task Update(CreateOrEditFloorGroupDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_CAGs_Edit);
            var device = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);
            // If the id is unknown, nothing is changed and no audit info is recorded.
            if (device != null)
            {
                // Serialized up front so the audit helper and the config row receive the same
                // text.
                var configData = ProcessFloorGroupData(input);
                var dev = new CreateOrEditDeviceDto()
                {
                    Type = DeviceType.FloorGroup,
                    Name = input.Name,
                    ConfigData = configData
                };
                // Initialized with the new values and the loaded device before device.Name is
                // overwritten, so the change log can compare the old state with the new one.
                await _doorGroupAuditHelper.InitAsync(dev, device, (int)AbpSession.UserId.Value, _deviceRepository);
                _doorGroupAuditHelper.AddDeviceChangesLog();

                device.Name = input.Name;
                // Stores the device uid in shared state for use after the update.
                _configUid = device.DeviceUid;
                var cfg = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == device.Id);
                if (cfg == null)
                {
                    cfg = new DeviceConfig();
                    cfg.DeviceId = device.Id;
                    cfg.TenantId = device.TenantId;
                }
                else
                {
                    // Logged before ConfigData is replaced, so the old config is still on the
                    // record. A newly created config row gets no config change log.
                    _doorGroupAuditHelper.AddChangeLogs(cfg);
                }
                cfg.ConfigData = configData;
                await _deviceConfigRepository.InsertOrUpdateAsync(cfg);
                _umsAuditInfo = _doorGroupAuditHelper.GetUmsAuditInfo();
            }
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs_Create)]
        private async Task Create(CreateOrEditFloorGroupDto input)
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_CAGs_Create);
            var deviceInput = new CreateOrEditDeviceDto()
            {
                Address = input.Address,
                ParentId = input.ControllerId,
                Type = DeviceType.FloorGroup,
                Name = input.Name
            };
            // Creates the device row and returns its id, which becomes the config row's DeviceId.
            var floorGroupDeviceId = await Create(deviceInput);
            // Must happen before ProcessFloorGroupData, which returns null when Address has no
            // value.
            input.Address = deviceInput.Address;
            var config = new DeviceConfig();
            config.DeviceId = floorGroupDeviceId;
            config.TenantId = AbpSession.TenantId;
            config.ConfigData = ProcessFloorGroupData(input);
            await _deviceConfigRepository.InsertOrUpdateAsync(config);
        }

        private string ProcessFloorGroupData(CreateOrEditFloorGroupDto input)
        {
            // Without an address, no JSON is produced and the config row stores null.
            if (!input.Address.HasValue)
            {
                return null;
            }
            var data = new FloorGroupData()
            {
                AssignedFloors = input.AssignedFloors
            };
            return JsonSerializer.Serialize(data);
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs_Delete)]
        public async Task Delete(EntityDto input)
        {
            // Only the device row is deleted here.
            await _deviceRepository.DeleteAsync(input.Id);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<int> GetNextAvailableNumber(int controllerId)
        {
            // Searches floor-group numbers 1 to 128 on this controller; 0 means every number is
            // taken.
            var next = await GetNextAvailableDeviceNumber(controllerId, DeviceType.FloorGroup, 1, 128);
            if (next == 0)
            {
                throw new UserFriendlyException(4, L("UnableToAllocateFloorGroup"));
            }
            return next;
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<UmsDeviceCountDto> GetDeviceCount(int controllerId)
        {

            var count = await DeviceCount(controllerId, DeviceType.FloorGroup);
            // Total is fixed at 128, the same upper bound used for number allocation.
            return new UmsDeviceCountDto { Total = 128, Used = count };
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<UmsDeviceLinkedDto> GetDeviceLinked(int id)
        {
            var fg = await GetDeviceCommonDto(id);
            return await FindDeviceLinked(fg);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override Task<UmsDeviceLinkedDto> GetDeviceLinkedByAddress(UmsDeviceLinkedInput input)
        {
            // Built straight from the input without a database lookup, so the address is used even
            // if no such floor group exists.
            var fg = new UmsDeviceCommonDto
            {
                ControllerId = input.ControllerId,
                DeviceType = DeviceType.FloorGroup,
                Address = input.Address
            };
            return FindDeviceLinked(fg);
        }

        /// <summary>
        /// Works synchronously and hands back an already-completed task through
        /// TaskCompletionSource.
        /// </summary>
        private Task<UmsDeviceLinkedDto> FindDeviceLinked(UmsDeviceCommonDto floorGroup)
        {
            var tcs = new TaskCompletionSource<UmsDeviceLinkedDto>();
            var output = new UmsDeviceLinkedDto();
            // A null device or a non-floor-group device returns the output unchanged, with no
            // links counted.
            if (floorGroup != null && floorGroup.DeviceType == DeviceType.FloorGroup)
            {
                // Enumerates every access group of the controller and counts those whose key
                // yields this floor group's number.
                _mellalioRepository.GetAll()
                .Where(x => x.ControllerId == floorGroup.ControllerId)
                .ForEach(x =>
                {
                    var floorGroupNo = TcUtility.GetMELLALIOFloorGroup(x.MELLALIOUniqueKey);
                    if (floorGroupNo == floorGroup.Address)
                    {
                        output.LinkedCount++;
                    }
                });
            }
            tcs.SetResult(output);
            return tcs.Task;
        }
    }
}
