/*
 * Provides the application-service operations for door groups. Each door group is stored as a
 * Device row of type DoorGroup under a controller, and its door and timezone assignments are kept
 * as DoorGroupData JSON in a linked DeviceConfig row. The read paths join devices to their
 * configs, deserialize that JSON and resolve door and timezone names. The write path goes through
 * CreateOrEdit, which picks Update or Create by Id and serializes the assignments back. Two search
 * methods compare a requested door list against every group of one controller, and numbering,
 * counting and link checks work within the 1..MaxDoorGroups range per controller.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Localization;
using Abp.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NUglify.Helpers;
using quadavan.Auditing;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;

namespace quadavan.Entities
{
    public class DoorGroupsAppService : quadavanDeviceTimezoneServiceBase, IDoorGroupsAppService
    {
        /// <summary>
        /// Sets the upper bound of the range searched for a free door group number, and is also
        /// reported as the total capacity by GetDeviceCount.
        /// </summary>
        private const int MaxDoorGroups = 255;

        /// <summary>
        /// Repository of controller access groups. It is read only by FindDeviceLinked, to count
        /// the access groups that refer to a door group.
        /// </summary>
        private readonly IRepository<ControllerAccessGroup> _mellalioRepository;
        /// <summary>
        /// Created once per service instance and reused by Update. Each Update re-initializes it
        /// with InitAsync before any change is logged.
        /// </summary>
        private DoorGroupAuditHelper _doorGroupAuditHelper = null;
        /// <summary>
        /// Stores the injected repositories and unit-of-work manager in fields inherited from the
        /// base class. The base query helpers used below rely on these fields.
        /// </summary>
        public DoorGroupsAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<quadavan.Entities.TimezoneHolidayLink> tzLinkRepository,
            ILocalizationManager localizationManager,
            IRepository<ControllerAccessGroup> mellalioRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _tzLinkRepository = tzLinkRepository;
            _mellalioRepository = mellalioRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _doorGroupAuditHelper = new DoorGroupAuditHelper(localizationManager, true);
        }

        public async Task<PagedResultDto<UmsDeviceCommonDto>> GetAll(GetControllerCommonsInput input)
        {
            // Lists the devices of type DoorGroup through the base class's generic device listing.
            return await GetDeviceTypeAll(input, DeviceType.DoorGroup);
        }

        [HttpPost]
        public async Task<IList<UmsDeviceMatchedDto>> FindMatchedDoorGroups(GetMatchedDoorGroupInput input)
        {
            // Loads every door group of the requested controller together with its raw config
            // JSON. A group that has no DeviceConfig row drops out because of the inner join.
            var deviceList = await _deviceRepository.GetAll()
                .Join(_deviceConfigRepository.GetAll(), dev => dev.Id, cfg => cfg.DeviceId,
                    (dev, cfg) => new { dev, cfg })
                .Where(v => v.dev.ParentId == input.ControllerId &&
                            v.dev.Type == DeviceType.DoorGroup)
                .Select(v => new UmsDeviceConfigCommon
                {
                    Name = v.dev.Name,
                    Id = v.dev.Id,
                    Address = v.dev.Address,
                    ControllerId = v.dev.ParentId,
                    ConfigData = v.cfg.ConfigData
                }).ToListAsync();

            var matchedList = new List<UmsDeviceMatchedDto>();
            foreach (var device in deviceList)
            {
                if (!string.IsNullOrEmpty(device.ConfigData))
                {
                    // The loop checks each requested door against this group, stopping at the
                    // first door that does not match.
                    var data = JsonSerializer.Deserialize<DoorGroupData>(device.ConfigData);
                    var found = false;
                    // Starts true and turns false at the first requested door without an exact
                    // ItemNo and Timezone match. Once false, it never becomes true again, so it
                    // reports whether every checked door matched exactly.
                    var exactMatched = true;
                    foreach (var inputParam in input.AssignedDoors)
                    {
                        // The assignment to exactMatched sits inside the && so it only runs while
                        // every earlier door has matched exactly. After the first miss, this line
                        // yields false and only the tolerance branch below can set found.
                        found = exactMatched && (exactMatched = data.AssignedDoors != null &&
                            data.AssignedDoors.Any(x => x.ItemNo == inputParam.ItemNo && x.Timezone == inputParam.Timezone));
                        // A DeltaTimeMinute of zero disables the tolerance, so the first non-exact
                        // door ends the search for this group.
                        if (!exactMatched && input.DeltaTimeMinute != 0)
                        {
                            found = data.AssignedDoors != null && data.AssignedDoors.Any(x => x.ItemNo == inputParam.ItemNo);
                            if (found)
                            {
                                var dev = data.AssignedDoors.First(x => x.ItemNo == inputParam.ItemNo);
                                if (inputParam.Timezone == dev.Timezone)
                                    found = true;
                                else if (!TcUtility.IsSoftTimezoneRange(inputParam.Timezone) && inputParam.Timezone != 0
                                         && !TcUtility.IsSoftTimezoneRange(dev.Timezone) && dev.Timezone != 0)
                                {
                                    // Example: requested door 2 with timezone 5, stored door 2
                                    // with timezone 6, and a delta of 10. The result of
                                    // CompareTimezone(controller, 5, 6, 10) decides whether door 2
                                    // counts as found.
                                    found = await CompareTimezone(input.ControllerId, inputParam.Timezone,
                                        dev.Timezone, input.DeltaTimeMinute);
                                }
                                else
                                {
                                    found = false;
                                }
                            }
                        }

                        if (!found)
                            break;
                    }

                    // The door counts must also be equal, so a group holding extra doors is not
                    // reported. An empty request leaves found false, so nothing is returned.
                    if (found)
                        found = input.AssignedDoors.Count == data.AssignedDoors.Count;
                    if (found)
                        matchedList.Add(new UmsDeviceMatchedDto
                        {
                            Id = device.Id,
                            ControllerId = device.ControllerId,
                            Address = device.Address,
                            ExactMatched = exactMatched,
                            Name = device.Name
                        });
                }
            }

            return matchedList;
        }

        [HttpPost]
        public async Task<IList<UmsDeviceMatchedDto>> FindIncludesDoorGroups(GetMatchedDoorGroupInput input)
        {
            // Uses the same controller-scoped join as FindMatchedDoorGroups.
            var deviceList = await _deviceRepository.GetAll()
                .Join(_deviceConfigRepository.GetAll(), dev => dev.Id, cfg => cfg.DeviceId,
                    (dev, cfg) => new { dev, cfg })
                .Where(v => v.dev.ParentId == input.ControllerId &&
                            v.dev.Type == DeviceType.DoorGroup)
                .Select(v => new UmsDeviceConfigCommon
                {
                    Name = v.dev.Name,
                    Id = v.dev.Id,
                    Address = v.dev.Address,
                    ControllerId = v.dev.ParentId,
                    ConfigData = v.cfg.ConfigData
                }).ToListAsync();

            var matchedList = new List<UmsDeviceMatchedDto>();
            foreach (var device in deviceList)
            {
                if (!string.IsNullOrEmpty(device.ConfigData))
                {
                    var data = JsonSerializer.Deserialize<DoorGroupData>(device.ConfigData);
                    var found = false;
                    // Only ItemNo is compared here; timezones and any extra doors in the group are
                    // ignored. A group whose AssignedDoors is null keeps found false and is
                    // skipped.
                    foreach (var inputParam in input.AssignedDoors)
                    {
                        if (data.AssignedDoors != null)
                            found = data.AssignedDoors.Any(x => x.ItemNo == inputParam.ItemNo);
                        if (!found)
                            break;
                    }

                    if (found)
                        matchedList.Add(new UmsDeviceMatchedDto
                        {
                            Id = device.Id,
                            ControllerId = device.ControllerId,
                            Address = device.Address,
                            ExactMatched = false,
                            Name = device.Name
                        });
                }
            }

            return matchedList;
        }

        /// <summary>
        /// Looks for a device at this address under the controller whose type lies in the enum
        /// range Door..Lift8. If none is found and the address is in the RAS range, it falls back
        /// to a MessageStation name; otherwise the result may be null.
        /// </summary>
        private async Task<string> GetDoorName(int controllerId, int address)
        {
            var deviceName = await _deviceRepository.GetAll()
                .Where(dev => dev.ParentId == controllerId &&
                              dev.Address == address && dev.Type >= DeviceType.Door &&
                              dev.Type <= DeviceType.Lift8).Select(dev => dev.Name).FirstOrDefaultAsync();
            if (deviceName == null && TcUtility.IsRasRange(address))
            {
                deviceName = await GetDeviceName(controllerId, address, DeviceType.MessageStation);
            }

            return deviceName;
        }

        public async Task<DoorGroupForViewDto> GetDoorGroupForView(int id)
        {
            // The query may return several config rows for one door group. The first row supplies
            // the header fields, and the assigned doors of all rows are concatenated.
            List<UmsDeviceConfigCommon> doorGroupConfigs = await CreateGetDeviceConfigQuery(id).ToListAsync();
            if (!doorGroupConfigs.IsNullOrEmpty())
            {
                UmsDeviceConfigCommon doorGroupConfig = doorGroupConfigs.ElementAt(0);

                DoorGroupForViewDto output = ObjectMapper.Map<DoorGroupForViewDto>(doorGroupConfig);
                output.AssignedDoors = new List<AssignedDoorForViewDto>();
                foreach (UmsDeviceConfigCommon doorGroup in doorGroupConfigs)
                {
                    if (!string.IsNullOrEmpty(doorGroup.ConfigData))
                    {
                        IList<AssignedItemTimzone> assignedDoors =
                            GetAssignedDoors(doorGroup.ConfigData);

                        foreach (AssignedItemTimzone doorsBlock in assignedDoors)
                        {
                            // Each door costs two sequential lookups, one for the door name and
                            // one for the timezone name, so the number of queries grows with the
                            // size of the group.
                            output.AssignedDoors.Add(new AssignedDoorForViewDto
                            {
                                ItemNo = doorsBlock.ItemNo,
                                DoorName = await GetDoorName(output.ControllerId.Value, doorsBlock.ItemNo),
                                Timezone = doorsBlock.Timezone,
                                TzName = await GetTimezoneName(output.ControllerId.Value, doorsBlock.Timezone)
                            });
                        }
                    }
                }

                return output;
            }

            return null;
        }


        public async Task<DoorGroupForViewDto> GetDoorGroupByAddressForView(GetDoorGroupInput input)
        {
            // Resolves the door group's device from its controller and door group number, then
            // reuses the Id-based view method. It returns null when no device exists at that
            // address.
            GetDeviceByAddressInput getDeviceInput = new()
            {
                ControllerId = input.ControllerId,
                Address = input.DoorGroupNo,
                DeviceType = DeviceType.DoorGroup
            };
            var doorGroup = await GetDeviceByAddress(getDeviceInput);
            if (doorGroup != null)
            {
                return await this.GetDoorGroupForView(doorGroup.Id);
            }

            return null;
        }

        /// <summary>
        /// Copies each deserialized entry into a new list holding only ItemNo and Timezone. If the
        /// JSON deserializes to null, an empty list is returned.
        /// </summary>
        private IList<AssignedItemTimzone> GetAssignedDoors(string configData)
        {

            List<AssignedItemTimzone> assignedDoors = new();
            DoorGroupData doorGroups = JsonSerializer.Deserialize<DoorGroupData>(configData);

            if (doorGroups != null)
            {
                doorGroups.AssignedDoors.ForEach<AssignedItemTimzone>(x =>
                {
                    assignedDoors.Add(new AssignedItemTimzone
                    {
                        ItemNo = x.ItemNo,
                        Timezone = x.Timezone
                    });
                });
            }

            return assignedDoors;
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs)]
        public async Task<CreateOrEditDoorGroupDto> GetDoorGroupForEdit(EntityDto input)
        {
            // Uses the same multi-row handling as GetDoorGroupForView, but keeps the raw ItemNo
            // and Timezone pairs without resolving names.
            List<UmsDeviceConfigCommon> doorGroupConfigs =
                await CreateGetDeviceConfigQuery(input.Id).ToListAsync();

            if (!doorGroupConfigs.IsNullOrEmpty())
            {
                UmsDeviceConfigCommon doorGroupConfig = doorGroupConfigs.ElementAt(0);
                CreateOrEditDoorGroupDto output = ObjectMapper.Map<CreateOrEditDoorGroupDto>(doorGroupConfig);
                foreach (UmsDeviceConfigCommon doorGroup in doorGroupConfigs)
                {
                    if (!string.IsNullOrEmpty(doorGroup.ConfigData))
                    {
                        // The first non-empty config's list becomes AssignedDoors and later rows
                        // are appended to it. If no row has ConfigData, AssignedDoors is left as
                        // the mapping produced.
                        if (output.AssignedDoors == null)
                        {
                            output.AssignedDoors =
                                GetAssignedDoors(doorGroup.ConfigData);
                        }
                        else
                        {
                            GetAssignedDoors(doorGroup.ConfigData)
                                .ForEach<AssignedItemTimzone>(x => output.AssignedDoors.Add(x));
                        }
                    }
                }

                return output;
            }

            return null;
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs)]
        public async Task<CreateOrEditDoorGroupDto> GetDoorGroupByAddressForEdit(GetDoorGroupInput input)
        {
            // Same address-to-Id resolution as GetDoorGroupByAddressForView, routed into the edit
            // DTO.
            GetDeviceByAddressInput getDeviceInput = new()
            {
                ControllerId = input.ControllerId,
                Address = input.DoorGroupNo,
                DeviceType = DeviceType.DoorGroup
            };
            var doorGroup = await GetDeviceByAddress(getDeviceInput);
            if (doorGroup != null)
            {
                return await this.GetDoorGroupForEdit(new EntityDto
                {
                    Id = doorGroup.Id
                });
            }

            return null;
        }

        public async Task<int> CreateOrEdit(CreateOrEditDoorGroupDto input)
        {
            // This base-class call runs before either branch, so it applies to both creates and
            // edits.
            AddConfigRecordHandle();
            // An Id greater than zero means an existing door group. A null or non-positive Id
            // creates a new one.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            // On create, Address holds the value copied back from the created device, so the
            // caller receives the number that was actually used.
            return input.Address.Value;
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs_Edit)]
        private async Task Update(CreateOrEditDoorGroupDto input)
        {
            // Checks the edit permission explicitly inside the method.
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_CAGs_Edit);
            // If no device has this Id, the method returns without changing anything.
            var doorGroup = await _deviceRepository.FirstOrDefaultAsync((int)input.Id);
            if (doorGroup != null)
            {
                string configData = ProcessDoorGroupData(input);
                DeviceType deviceType = DeviceType.DoorGroup;
                CreateOrEditDeviceDto dto = new()
                {
                    Type = deviceType,
                    Name = input.Name,
                    ConfigData = configData
                };

                // The audit helper is initialized while doorGroup still holds its stored name,
                // because the name is overwritten a few lines below.
                await _doorGroupAuditHelper.InitAsync(dto, doorGroup, (int)AbpSession.UserId, _deviceRepository, DbActionType.Modified);
                _doorGroupAuditHelper.AddDeviceChangesLog();

                doorGroup.Name = input.Name;
                // Records the device's UID in a base-class field, together with _umsAuditInfo set
                // at the end of this method.
                _configUid = doorGroup.DeviceUid;
                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == doorGroup.Id);
                // A door group without a config row gets a new one carrying the device's tenant.
                // Change logs are taken only for an existing row, before its ConfigData is
                // replaced.
                if (deviceConfig == null)
                {
                    deviceConfig = new DeviceConfig { DeviceId = doorGroup.Id, TenantId = doorGroup.TenantId };
                }
                else
                {
                    _doorGroupAuditHelper.AddChangeLogs(deviceConfig);
                }

                deviceConfig.ConfigData = configData;
                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
                _umsAuditInfo = _doorGroupAuditHelper.GetUmsAuditInfo();
            }
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs_Create)]
        private async Task Create(CreateOrEditDoorGroupDto input)
        {
            // Checks the create permission explicitly inside the method.
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_CAGs_Create);
            CreateOrEditDeviceDto deviceInput = new()
            {
                Address = input.Address,
                ParentId = input.ControllerId,
                Type = DeviceType.DoorGroup,
                Name = input.Name
            };

            // Delegates to the base Create for device rows and gets back the new device Id.
            var deviceId = await Create(deviceInput);
            // Copies the address back from the device DTO before serialization, because
            // ProcessDoorGroupData returns null when Address has no value.
            input.Address = deviceInput.Address;
            input.Id = deviceId;
            DeviceConfig config = new DeviceConfig
            {
                DeviceId = deviceId,
                TenantId = AbpSession.TenantId,
                ConfigData = ProcessDoorGroupData(input)
            };
            await _deviceConfigRepository.InsertOrUpdateAsync(config);
        }

        /// <summary>
        /// Produces the JSON stored in DeviceConfig.ConfigData. It returns null when the input has
        /// no address, so the config row is then saved without assignment data.
        /// </summary>
        private string ProcessDoorGroupData(CreateOrEditDoorGroupDto input)
        {
            if (!input.Address.HasValue)
                return null;
            return JsonSerializer.Serialize(new DoorGroupData
            {
                AssignedDoors = input.AssignedDoors /* direct assignment */
            });
        }

        [AbpAuthorize(AppPermissions.Pages_CAGs_Delete)]
        public async Task Delete(EntityDto input)
        {
            // Deletes the device row by Id through the repository.
            await _deviceRepository.DeleteAsync(input.Id);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public async override Task<int> GetNextAvailableNumber(int controllerId)
        {
            // Searches numbers 1 to MaxDoorGroups on this controller. A result of 0 means no free
            // number, which becomes a user-facing error below.
            int number = await GetNextAvailableDeviceNumber(controllerId, DeviceType.DoorGroup, 1, MaxDoorGroups);
            if (number == 0)
            {
                throw new UserFriendlyException((int)ErrorCode.InvalidOperation,
                    L("UnableToAllocateDoorGroup"));
            }

            return number;
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public async override Task<UmsDeviceCountDto> GetDeviceCount(int controllerId)
        {
            // Used counts the existing door groups on the controller, while Total is always the
            // fixed MaxDoorGroups.
            var used = await DeviceCount(controllerId, DeviceType.DoorGroup);

            return new UmsDeviceCountDto
            {
                Total = MaxDoorGroups,
                Used = used
            };
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public async override Task<UmsDeviceLinkedDto> GetDeviceLinked(int id)
        {
            var doorGroup = await GetDeviceCommonDto(id);
            return await FindDeviceLinked(doorGroup);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override Task<UmsDeviceLinkedDto> GetDeviceLinkedByAddress(UmsDeviceLinkedInput input)
        {
            // Builds the lookup DTO directly from the controller and address, so no device row has
            // to exist for the link check.
            UmsDeviceCommonDto doorGroupDto = new()
            {
                ControllerId = input.ControllerId,
                DeviceType = DeviceType.DoorGroup,
                Address = input.Address,
            };
            return FindDeviceLinked(doorGroupDto);
        }

        /// <summary>
        /// Does its work synchronously and returns an already completed task through the
        /// TaskCompletionSource.
        /// </summary>
        private Task<UmsDeviceLinkedDto> FindDeviceLinked(UmsDeviceCommonDto doorGroup)
        {
            var tcs = new TaskCompletionSource<UmsDeviceLinkedDto>();

            UmsDeviceLinkedDto output = new();
            // A null DTO or a device of another type returns a LinkedCount of 0.
            if (doorGroup != null && doorGroup.DeviceType == DeviceType.DoorGroup)
            {
                // Every access group of the controller is loaded and checked in memory. The door
                // group number is decoded from MELLALIOUniqueKey rather than read from a column.
                _mellalioRepository.GetAll().Where(x => x.ControllerId == doorGroup.ControllerId)
                    .ForEach(x =>
                    {
                        int doorGroupNo = TcUtility.GetMELLALIODoorGroup(x.MELLALIOUniqueKey);
                        // Each access group whose decoded door group number equals this group's
                        // address adds one to LinkedCount.
                        if (doorGroupNo == doorGroup.Address)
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
