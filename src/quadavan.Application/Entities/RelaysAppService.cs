/*
 * Serves relay devices, gated by the controllers permission, with edit and delete each needing
 * their own permission as well. Reads combine a device record from GetDeviceConfig or
 * GetDeviceByAddress with RelayData stored as JSON in its ConfigData. The by-address variants
 * resolve the device first and then reuse the by-id methods. CreateOrEdit routes to Update or
 * Create, and both turn the DTO's relay settings into JSON through ProcessRelayData before saving
 * a DeviceConfig row. Listing and number allocation hand off to base helpers with
 * DeviceType.Relay.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Repositories;
using Abp.UI;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Timing.Timezone;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NUglify.Helpers;
using quadavan.Authorization;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_Controllers)]
    public class RelaysAppService : quadavanDeviceTimezoneServiceBase, IRelaysAppService
    {
        /// <summary>
        /// The three fields are inherited, not declared in this class.
        /// </summary>
        public RelaysAppService(IRepository<Device> deviceRepository, IRepository<DeviceConfig> deviceConfigRepository, IRepository<TimezoneHolidayLink> tzLinkRepository)
        {
            _deviceRepository = deviceRepository;
            _deviceConfigRepository = deviceConfigRepository;
            _tzLinkRepository = tzLinkRepository;
        }

        public Task<PagedResultDto<UmsDeviceCommonDto>> GetAll(GetControllerCommonsInput input)
        {
            return GetDeviceTypeAll(input, DeviceType.Relay);
        }

        /// <summary>
        /// Returns null when no device matches id. Address and ControllerId are read with .Value,
        /// so a null in either throws InvalidOperationException despite the null-forgiving
        /// operator.
        /// </summary>
        public async Task<RelayForViewDto> GetRelayForView(int id)
        {
            var relay = await GetDeviceConfig(id);
            if (relay != null)
            {
                var output = new RelayForViewDto
                {
                    Id = relay.Id,
                    Address = relay.Address!.Value,
                    ControllerId = relay.ControllerId!.Value,
                    Name = relay.Name,
                };
                // Relay settings are optional. With empty ConfigData, or JSON that deserialises to
                // null, the view carries only the device fields and TzName stays unset.
                if (!string.IsNullOrEmpty(relay.ConfigData))
                {
                    var relayConfigData = System.Text.Json.JsonSerializer.Deserialize<RelayData>(relay.ConfigData);
                    if (relayConfigData != null)
                    {
                        output.EventNo = relayConfigData.EventNo;
                        output.TimezoneNo = relayConfigData.TimezoneNo;
                        output.InactiveDuringTimezone = relayConfigData.InactiveDuringTZ;
                        output.Inverted = relayConfigData.Inverted;
                        // TzName is looked up by controller and timezone number; a RelayData with
                        // a null TimezoneNo throws here.
                        output.TzName = await GetTimezoneName(output.ControllerId!.Value, relayConfigData.TimezoneNo.Value);
                    }
                }
                return output;
            }

            return null;
        }

        public async Task<RelayForViewDto> GetRelayByAddressForView(UmsDeviceLinkedInput input)
        {
            var data = new GetDeviceByAddressInput
            {
                ControllerId = input.ControllerId,
                Address = input.Address,
                DeviceType = DeviceType.Relay
            };

            // Resolves the device by controller, address and Relay type, then loads it again by id
            // through GetRelayForView.
            var relay = await GetDeviceByAddress(data);
            if (relay != null)
            {
                return await GetRelayForView(relay.Id);
            }

            return null;
        }

        [AbpAuthorize(AppPermissions.Pages_Devices_Edit)]
        public async Task<CreateOrEditRelayDto> GetRelayForEdit(EntityDto input)
        {
            // Same mapping as GetRelayForView but without the timezone name lookup.
            var relay = await GetDeviceConfig(input.Id);
            if (relay != null)
            {
                var output = new CreateOrEditRelayDto
                {
                    Id = relay.Id,
                    Address = relay.Address!.Value,
                    ControllerId = relay.ControllerId!.Value,
                    Name = relay.Name,
                };
                if (!string.IsNullOrEmpty(relay.ConfigData))
                {
                    var relayConfigData = System.Text.Json.JsonSerializer.Deserialize<RelayData>(relay.ConfigData);
                    if (relayConfigData != null)
                    {
                        output.EventNo = relayConfigData.EventNo;
                        output.TimezoneNo = relayConfigData.TimezoneNo;
                        output.InactiveDuringTimezone = relayConfigData.InactiveDuringTZ;
                        output.Inverted = relayConfigData.Inverted;
                    }
                }
                return output;
            }

            return null;
        }

        [AbpAuthorize(AppPermissions.Pages_Devices_Edit)]
        public async Task<CreateOrEditRelayDto> GetRelayByAddressForEdit(UmsDeviceLinkedInput input)
        {
            var data = new GetDeviceByAddressInput
            {
                ControllerId = input.ControllerId,
                Address = input.Address,
                DeviceType = DeviceType.Relay
            };

            // Returns null when no relay sits at that controller and address.
            var relay = await GetDeviceByAddress(data);
            if (relay != null)
            {
                var input2 = new EntityDto { Id = relay.Id };
                return await GetRelayForEdit(input2);
            }

            return null;
        }

        [AbpAuthorize(AppPermissions.Pages_Devices_Edit)]
        public async Task CreateOrEdit(CreateOrEditRelayDto input)
        {
            // A null Id compares false here, so both null and non-positive Ids create a new relay.
            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
        }

        private async Task Update(CreateOrEditRelayDto input)
        {
            // An unknown Id leaves everything unchanged and raises no error.
            var relay = await _deviceRepository.FirstOrDefaultAsync(input.Id!.Value);
            if (relay != null)
            {
                // The new name is not passed to any update call; saving it relies on the loaded
                // entity being change-tracked.
                relay.Name = input.Name;

                var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.DeviceId == relay.Id);
                if (deviceConfig == null)
                {
                    // A device without a config row gets a new one tied to the device's tenant,
                    // and InsertOrUpdateAsync then inserts or updates as needed.
                    deviceConfig = new DeviceConfig { DeviceId = relay.Id, TenantId = relay.TenantId };
                }

                deviceConfig.ConfigData = ProcessRelayData(input);
                await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
            }
        }

        private async Task Create(CreateOrEditRelayDto input)
        {
            var relay = new CreateOrEditDeviceDto
            {
                Address = input.Address,
                ParentId = input.ControllerId,
                Type = DeviceType.Relay,
                Name = input.Name
            };

            // The base Create returns the new device id that the config row needs. Address is read
            // back from the device DTO, so the uid and the config both use whatever value it holds
            // after that call.
            input.Id = await Create(relay);
            input.Address = relay.Address;
            // A null Address throws here, before any config row is built.
            _configUid = UidHelper.BuildDeviceUid(DeviceType.RelayConfig, input.ControllerId, input.Address!.Value);

            var deviceConfig = new DeviceConfig
            {
                DeviceId = input.Id!.Value,
                TenantId = AbpSession.TenantId,
                ConfigData = ProcessRelayData(input)
            };

            await _deviceConfigRepository.InsertOrUpdateAsync(deviceConfig);
        }

        private string ProcessRelayData(CreateOrEditRelayDto input)
        {
            // Without an address no JSON is built, and ConfigData becomes null.
            if (!input.Address.HasValue)
            {
                return null;
            }

            // TimezoneNo passes through byte before short, so it lands in 0 to 255. From a wider
            // type in the default unchecked context, 300 becomes 44, and a null TimezoneNo throws
            // InvalidOperationException.
            var configPanelType = new RelayData
            {
                TimezoneNo = (short)(byte)input.TimezoneNo!,
                EventNo = (short)input.EventNo,
                InactiveDuringTZ = input.InactiveDuringTimezone,
                Inverted = input.Inverted
            };

            return System.Text.Json.JsonSerializer.Serialize(configPanelType);
        }

        [AbpAuthorize(AppPermissions.Pages_Devices_Delete)]
        public async Task Delete(EntityDto input)
        {
            // Only the Device row is deleted here; this method leaves its DeviceConfig row alone.
            await _deviceRepository.DeleteAsync(input.Id);
        }

        /// <summary>
        /// IgnoreApi = false keeps this override listed in the API description.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = false)]
        public override Task<int> GetNextAvailableNumber(int controllerId)
        {
            // Relay numbers are allocated on the given controller from the range 1 to 512.
            return GetNextAvailableDeviceNumber(controllerId, DeviceType.Relay, 1, 512);
        }
    }
}
