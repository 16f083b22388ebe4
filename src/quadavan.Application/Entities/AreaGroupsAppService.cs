/*
 * Manages area-group devices on a controller. Each group is a Device row of type AreaGroup plus a
 * DeviceConfig row whose ConfigData holds JSON of AreaGroupData, which lists assigned areas with
 * arm, disarm, reset and timed flags. The read methods deserialize that JSON into view or edit
 * DTOs, and the edit form pads the list with unassigned areas 1 to 99. CreateOrEdit checks the
 * create or edit permission and then hands off to SaveAreaGroup. SaveAreaGroup routes to Update or
 * Create, which set the shared _configUid and audit state. CheckAndCreateAreaGroup reuses an
 * existing group with an identical area set, or creates one at the next free address.
 */
using Abp.Authorization;
using Abp.Application.Services.Dto;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using Abp.Extensions;
using Abp.Domain.Repositories;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using AutoMapper;
using Abp.Localization;
using System.Text.Json;
using quadavan.Entities.Dtos;
using Abp.Domain.Uow;
using quadavan.Entities.AlarmGroups.Dtos;

namespace quadavan.Entities
{
    public partial class AreaGroupsAppService : quadavanDeviceTimezoneServiceBase, IAreaGroupsAppService
    {
        /// <summary>
        /// Built once per service instance; Update re-initialises it on each call with the stored
        /// device and the incoming values, then reads the audit info back from it.
        /// </summary>
        Auditing.AreaGroupAuditHelper _areaGroupAuditHelper;

        public AreaGroupsAppService(
            IRepository<Device> deviceRepository,
            IRepository<DeviceConfig> deviceConfigRepository,
            ILocalizationManager localizationManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<TimezoneHolidayLink> tzLinkRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _tzLinkRepository = tzLinkRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _areaGroupAuditHelper = new(localizationManager);
        }

        /// <summary>
        /// Delegates to the shared device listing, restricted to the AreaGroup type.
        /// </summary>
        public Task<PagedResultDto<UmsDeviceCommonDto>> GetAll(GetControllerCommonsInput input)
        {
            return GetDeviceTypeAll(input, DeviceType.AreaGroup);
        }

        public async Task<AreaGroupForViewDto> GetAreaGroupForView(UmsDeviceLinkedInput input)
        {
            var getInput = new GetDeviceByAddressInput
            {
                ControllerId = input.ControllerId,
                Address = input.Address,
                DeviceType = DeviceType.AreaGroup
            };

            var areaGroup = await GetDeviceConfig(getInput);

            // A missing config row or empty ConfigData yields null rather than an empty group;
            // Update and Create can store null ConfigData when the input has no address.
            if(areaGroup != null && !string.IsNullOrEmpty(areaGroup.ConfigData)) 
            {
                var configData = JsonSerializer.Deserialize<AreaGroupData>(areaGroup.ConfigData);
                var output = new AreaGroupForViewDto
                {
                    Id = areaGroup.Id,
                    Address = areaGroup.Address,
                    ControllerId = areaGroup.ControllerId,
                    Name = areaGroup.Name,
                };

                output.AssignedAreas = [];

                // Every stored area is shown as assigned, and its name is looked up as an Area
                // device on the same controller by area number. Lookups run one at a time, and
                // ControllerId.Value throws if the controller id is null.
                foreach(var area in configData.AssignedAreas)
                {
                    output.AssignedAreas.Add(new AssignedAreaForViewDto
                    {
                        Assigned = true,
                        Area = area.Area,
                        Arm = area.Arm,
                        Disarm = area.Disarm,
                        Reset = area.Reset,
                        Timed = area.Timed,
                        Name = await GetDeviceName(output.ControllerId.Value, area.Area, DeviceType.Area)
                    });
                }

                return output;
            }

            return null;
        }

        public async Task<AreaGroupForEditDto> GetAreaGroupForEdit(UmsDeviceLinkedInput input)
        {
            var getInput = new GetDeviceByAddressInput
            {
                ControllerId = input.ControllerId,
                Address = input.Address,
                DeviceType = DeviceType.AreaGroup
            };

            var areaGroup = await GetDeviceConfig(getInput);

            if (areaGroup != null && !string.IsNullOrEmpty(areaGroup.ConfigData))
            {
                var configData = JsonSerializer.Deserialize<AreaGroupData>(areaGroup.ConfigData);
                var output = new AreaGroupForEditDto
                {
                    Id = areaGroup.Id,
                    Address = areaGroup.Address,
                    ControllerId = areaGroup.ControllerId,
                    Name = areaGroup.Name,
                };

                // Assigned areas keep their stored order at the start of the list; unassigned rows
                // are appended afterwards.
                var assignedAreas = output.AssignedAreas = [];

                List<int> availableAreas = [];
                // Pool of area numbers 1 to 99. Each stored area is removed from it, and whatever
                // remains becomes an unassigned row with all flags false. Example: stored areas 3
                // and 7 give rows 3 and 7 as assigned, then 1, 2, 4, 5, 6 and 8 to 99 as
                // unassigned, 99 rows in all.
                for (int i = 1; i <= 99; i++)
                {
                    availableAreas.Add(i);
                }

                foreach(var area in configData.AssignedAreas)
                {
                    assignedAreas.Add(new()
                    {
                        Assigned = true,
                        Area = area.Area,
                        Arm = area.Arm,
                        Disarm = area.Disarm,
                        Reset = area.Reset,
                        Timed = area.Timed,
                    });
                    availableAreas.Remove(area.Area);
                }

                foreach (var area in availableAreas)
                {
                    assignedAreas.Add(new()
                    {
                        Assigned = false,
                        Area = area,
                        Arm = false,
                        Disarm = false,
                        Reset = false,
                        Timed = false,
                    });
                }
                return output;
            }

            return null;
        }

        public async Task<int> CreateOrEdit(CreateOrEditAreaGroupDto input)
        {
            // Id is compared as a nullable int, so a null or zero Id fails the test and takes the
            // create path.
            if (input.Id > 0)
            {
                await PermissionChecker.AuthorizeAsync("Pages.CAGs.Edit");
            }
            else
            {
                await PermissionChecker.AuthorizeAsync("Pages.CAGs.Create");
            }

            return await SaveAreaGroup(input);
        }

        private async Task<int> SaveAreaGroup(CreateOrEditAreaGroupDto input)
        {
            // Called before branching, so it runs for both create and update.
            AddConfigRecordHandle();

            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }

            // On create, Create copies the device's address back into input.Address, so the
            // returned value is the address the device ended up with.
            return input.Address.Value;
        }

        [AbpAuthorize("Pages.CAGs.Edit")]
        private async Task Update(CreateOrEditAreaGroupDto input)
        {
            // If no device has this id, nothing is written and SaveAreaGroup still returns the
            // input address.
            var areaGroup = await _deviceRepository.FirstOrDefaultAsync(input.Id.Value);

            if(areaGroup != null)
            {
                var configData = ProcessAreaGroupData(input);

                var audiInput = new CreateOrEditDeviceDto
                {
                    Type = DeviceType.AreaGroup,
                    Name = input.Name,
                    ConfigData = configData
                };
                // Initialised before Name is overwritten on the next lines, so the helper still
                // sees the stored state when it compares. UserId.Value throws without a logged-in
                // user.
                await _areaGroupAuditHelper.InitAsync(audiInput, areaGroup, (int)AbpSession.UserId.Value, _deviceRepository, DbActionType.Modified);
                _areaGroupAuditHelper.AddDeviceChangesLog();

                areaGroup.Name = input.Name;

                // Update reuses the uid already stored on the device instead of rebuilding it.
                _configUid = areaGroup.DeviceUid;

                var areaGroupConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == areaGroup.Id);
                // A device without a config row gets a new one here. No config change log is added
                // in that case because there is no old config to compare against.
                if (areaGroupConfig is null)
                {
                    areaGroupConfig = new DeviceConfig
                    {
                        DeviceId = areaGroup.Id,
                        TenantId = areaGroup.TenantId
                    };
                }
                else
                {
                    // Logged before ConfigData is replaced below, so the old JSON is still on the
                    // entity.
                    _areaGroupAuditHelper.AddChangeLogs(areaGroupConfig);
                }

                areaGroupConfig.ConfigData = configData;

                await _deviceConfigRepository.InsertOrUpdateAsync(areaGroupConfig);

                // Captured last so it includes both the device and config change logs.
                _umsAuditInfo = _areaGroupAuditHelper.GetUmsAuditInfo();
            }
        }

        [AbpAuthorize("Pages.CAGs.Create")]
        private async Task Create(CreateOrEditAreaGroupDto input)
        {
            // Resets the shared audit helper before the base Create overload runs for the new
            // device.
            _auditHelper = new();
            CreateOrEditDeviceDto deviceInput = new()
            {
                Address = input.Address,
                ParentId = input.ControllerId,
                Type = DeviceType.AreaGroup,
                Name = input.Name,
            };

            // The device-level Create returns the new id, which the DeviceConfig row below needs
            // as its foreign key.
            input.Id = await Create(deviceInput);
            // Copies back whatever address the device overload left in deviceInput, so the uid and
            // SaveAreaGroup's return value use it.
            input.Address = deviceInput.Address;

            // No device uid is read here, so the uid is built from type, controller and address.
            _configUid = UidHelper.BuildDeviceUid(DeviceType.AreaGroup, input.ControllerId, input.Address.Value);

            var dc = new DeviceConfig
            {
                DeviceId = input.Id.Value,
                TenantId = AbpSession.TenantId,
                ConfigData = ProcessAreaGroupData(input),
            };
            await _deviceConfigRepository.InsertOrUpdateAsync(dc);
        }

        private string ProcessAreaGroupData(CreateOrEditAreaGroupDto input)
        {
            // Without an address no JSON is produced and ConfigData is stored as null, which the
            // read methods treat as no configuration.
            if(!input.Address.HasValue)
                return null;

            var data = new AreaGroupData
            {
                AssignedAreas = input.AssignedAreas
            };

            // Only the assigned-area list is serialized; name and address live on the Device row.
            return JsonSerializer.Serialize(data);
        }

        [AbpAuthorize("Pages.CAGs.Delete")]
        public async Task Delete(EntityDto input)
        {
            await DeleteConfigRecord(input.Id);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override Task<int> GetNextAvailableNumber(int controllerId)
        {
            // Area-group addresses are numbered from 1 to 255.
            return GetNextAvailableDeviceNumber(controllerId, DeviceType.AreaGroup, 1, 255);
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<UmsDeviceCountDto> GetDeviceCount(int controllerId)
        {
            var count = await DeviceCount(controllerId, DeviceType.AreaGroup);
            // Total matches the 1 to 255 address range used by GetNextAvailableNumber.
            return new UmsDeviceCountDto
            {
                Total = 255,
                Used = count
            };
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override async Task<UmsDeviceLinkedDto> GetDeviceLinked(int id)
        {
            var areaGroup = await GetDeviceCommonDto(id);

            return await FindDeviceLinked(areaGroup);
        }

        public async Task<int> CheckAndCreateAreaGroup(GetMatchedAreaGroupInput input)
        {
            // Loads every area group on the controller, then fetches each one's config in a
            // separate awaited call.
            var areaGroupList = await _deviceRepository.GetAll()
                .Where(dev => dev.ParentId == input.ControllerId && dev.Type == DeviceType.AreaGroup)
                .Select(dev => new UmsDeviceCommonDto
                {
                    Name = dev.Name,
                    Id = dev.Id,
                    Address = dev.Address,
                    ControllerId = dev.ParentId
                })
                .ToListAsync();

            foreach (var areaGroup in areaGroupList)
            {
                var areaGroupConfig = await GetDeviceConfig(areaGroup.Id);
                if (areaGroupConfig == null || string.IsNullOrEmpty(areaGroupConfig.ConfigData))
                {
                    continue;
                }

                var configData = JsonSerializer.Deserialize<AreaGroupData>(areaGroupConfig.ConfigData);

                // A group matches when every requested area has an entry with the same number and
                // all four flags equal, and the two lists have the same length. Example: a request
                // for areas 1 and 2 against a stored list of 1, 2 and 3 finds both but fails the
                // count check. An empty request never enters the loop, stays unmatched, and always
                // leads to a new group.
                bool isMatched = false;
                foreach (var area in input.AssignedAreas)
                {
                    isMatched = configData.AssignedAreas.Any(x =>
                        x.Area == area.Area &&
                        x.Arm == area.Arm &&
                        x.Disarm == area.Disarm &&
                        x.Reset == area.Reset &&
                        x.Timed == area.Timed);
                    if (!isMatched)
                    {
                        break;
                    }
                }

                if (isMatched)
                {
                    isMatched = input.AssignedAreas.Count == configData.AssignedAreas.Count;
                    // A matching group with no address is skipped and the search continues.
                    if (isMatched && areaGroup.Address.HasValue)
                    {
                        return areaGroup.Address.Value;
                    }
                }
            }

            // Permission is checked only once a new group must be created, so lookups that find a
            // match need no create permission.
            await PermissionChecker.AuthorizeAsync("Pages.CAGs.Create");

            var newAddress = await GetNextAvailableNumber(input.ControllerId);

            // No Id is set, so SaveAreaGroup takes the create path at the freshly reserved
            // address.
            await SaveAreaGroup(new CreateOrEditAreaGroupDto
            {
                Address = newAddress,
                ControllerId = input.ControllerId,
                Name = $"Auto generate AreaGroup_{newAddress}",
                AssignedAreas = input.AssignedAreas,
            });

            return newAddress;
        }

        [ApiExplorerSettings(IgnoreApi = false)]
        public override Task<UmsDeviceLinkedDto> GetDeviceLinkedByAddress(UmsDeviceLinkedInput input)
        {
            // Builds a bare DTO from controller and address without loading the device, unlike
            // GetDeviceLinked, which loads the device by id first.
            var areaGroup = new UmsDeviceCommonDto
            {
                ControllerId = input.ControllerId,
                DeviceType = DeviceType.AreaGroup,
                Address = input.Address,
            };
            return FindDeviceLinked(areaGroup);
        }
    }
}
