/*
 * Converts an existing device record into a NAC configuration for a chosen target type. It reads
 * the device's stored JSON options, can zero three V8 timing fields, and passes the options to
 * PrepareConversionData. It then overwrites fixed NAC defaults and adds one assigned-DGP entry per
 * slot that call returned. The same Device instance is retyped and given a rebuilt UID, and its
 * configs are saved here or left for the caller. Failure is reported through the shared _error
 * field and a null result.
 */
using System;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using AutoMapper;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Storage;
using Abp.Authorization;
using quadavan.Authorization.Users;
using Abp.UI;
using quadavan.Service.Devices;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore;
using Abp.Domain.Entities;
using Castle.Core.Logging;
using Microsoft.Extensions.Configuration;
using Abp.Domain.Entities.Auditing;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using Abp.ObjectMapping;
using Abp.Net.Mail;
using Abp.UI.Inputs;
using quadavan.AuditLogging;
using Castle.Core.Internal;
using quadavan.DataCleanService.Domino;
using quadavan.DataCleanupService.Dtos.Sqlite;
using quadavan.Core.Configuration;
using quadavan.Core;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Forward conversion: converts the source device, copying device + config
        /// and translating option flags into the new NAC configuration.
        /// `zeroTiming` overrides V8C timings to 0.
        /// Persists the result only when `deferAssignedSave` is false.
        /// </summary>
        private async Task<(ConversionData, Device)?> PrepareForwardConversionAsync(Device umsDevice, bool zeroTiming, ConvertDeviceType targetType, int userId, bool deferAssignedSave = false)
        {
            // Uses the first non-deleted config row whose DeviceId matches the source device.
            var deviceConfig = await _deviceConfigRepository.FirstOrDefaultAsync(x => x.IsDeleted == false && x.DeviceId == umsDevice.Id);

            // The deserialized options may be null, which is why later reads use null-conditional
            // access.
            var currentOptions = JsonSerializer.Deserialize<V8ControllerOptionsGroupedData>(deviceConfig.ConfigData);

            if (zeroTiming)
            {
                // Zeroing happens before PrepareConversionData so that the zeroed timings are what
                // it receives; it is skipped when the V8 options section is absent.
                if (currentOptions?.V8ControllerOptions != null)
                {
                    currentOptions.V8ControllerOptions.ModeTime = 0;
                    currentOptions.V8ControllerOptions.DualCustodyTime = 0;
                    currentOptions.V8ControllerOptions.CardToPinTime = 0;
                }
            }

            var conversionData = await PrepareConversionData(umsDevice, currentOptions, targetType, userId);
            // Returning here leaves the device entity unmodified, since retyping happens only
            // further down.
            if (conversionData == null) { _error = "Failed to prepare DGP conversion data"; return null; }

            // Force device-level NAC settings to fixed defaults.
            conversionData.nacConfig.CommonDgpOptions.Model = 0;
            conversionData.nacConfig.CommonDgpOptions.Mode = NacMode.Active;
            // Flags are carried over from the source options and fall back to 0 when the options
            // or their CommonDgpOptions section are missing.
            conversionData.nacConfig.CommonDgpOptions.Flags = currentOptions?.CommonDgpOptions?.Flags ?? 0;
            conversionData.nacConfig.AdvancedOptionsData = new NacAdvancedOptionsData
            {
                InterlockTimer = 3000,
                TransformerSize = 1,
                BatterySize = 1,
                Options = 0,
            };

            // For each assigned slot, add an assigned-DGP entry (bit 0 set).
            foreach (var child in conversionData.assignedDgps)
            {
                // DWI is chosen only for slots 1 and 2 on a Controller target; for example, slot 2
                // becomes "DWI 2", while slot 3 becomes "StdDGP 3" with model NotPresent.
                DgpModel chosenModel = (child == 1 || child == 2) && targetType == ConvertDeviceType.Controller
                    ? DgpModel.DWI
                    : DgpModel.NotPresent;
                conversionData.nacConfig.NacAssignedDgps.Add(new NacAssignedDgpDto
                {
                    Address = child,
                    Name = (chosenModel == DgpModel.DWI ? "DWI " : "StdDGP ") + child.ToString(),
                    DeviceModel = (ushort)chosenModel,
                    Options = 0x01,
                });
            }

            // Update Device record type
            var newDevice = umsDevice;
            // This changes the instance the caller passed in, because newDevice refers to the same
            // object as umsDevice.
            newDevice.Type = DeviceType.Controller;
            // A V8LT target records the Controller value as the model, and any other target
            // records DGP.
            newDevice.Model = (short)(targetType == ConvertDeviceType.V8LT ? DeviceType.Controller : DeviceType.DGP);
            // Requires ParentId and Address to be set, because .Value throws on a null nullable.
            newDevice.DeviceUid = UidHelper.BuildDeviceUid(newDevice.Type, newDevice.ParentId.Value, newDevice.Address.Value);

            // Persist only when not deferred.
            if (!deferAssignedSave)
            {
                // Runs before serialization, so anything it adds to nacConfig is included in the
                // saved JSON.
                BuildNacAssignedRases(conversionData);
                await UpdateSubDeviceConfigAsync(newDevice, JsonSerializer.Serialize<NacConfigCombinedDto>(conversionData.nacConfig));

                await SaveNacConfigDataAsync(newDevice, conversionData.nacConfig, userId);
            }

            // When saving is deferred, the caller receives the built config and the modified
            // device so it can persist them later.
            return (conversionData, newDevice);
        }
    }
}
