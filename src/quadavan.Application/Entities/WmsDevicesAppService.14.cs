/*
 * Loads a device's stored V8 controller configuration, turns it into NAC conversion data for a DGP
 * type change, and retypes the device entity. The method reads the first non-deleted config row
 * for the device, deserializes its JSON, optionally zeroes timing values, then hands off to
 * PrepareConversionData. After that it sets offline NAC options and fills the assigned-DGP list
 * from the collected addresses. Each failure is recorded in _error and returns null. Unless saving
 * is deferred, the sub-device config and NAC config are persisted before returning.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<DeviceDto>, IWmsDevicesAppService
    {
        /// <returns>Non-null (conversionData, newDgp) when config is loaded and data map is valid.</returns>
        private async Task<(ConversionData conversionData, Device newDgp)?>
            LoadV8ConfigAndPrepareMapAsync(
                Device umsDevice,
                bool zeroTiming,
                ConvertDeviceType targetType,
                int userId,
                bool deferAssignedSave = false)
        {
            var config = await _deviceConfigRepository.FirstOrDefaultAsync(x => !x.IsDeleted && x.DeviceId == umsDevice.Id);
            if (config == null)
            {
                _error = $"Config record for {umsDevice.Name} does not exist";
                return null;
            }

            // A JSON null payload gives null here, while malformed text throws rather than
            // reaching the check below.
            var configData = JsonSerializer.Deserialize<V8ControllerOptionsGroupedData>(config.ConfigData);
            if (configData == null)
            {
                _error = $"Failed to parse config data for {umsDevice.Name}";
                return null;
            }

            // When the options block is absent, zeroing is skipped rather than treated as an
            // error.
            if (zeroTiming && configData.V8ControllerOptions != null)
            {
                configData.V8ControllerOptions.ModeTime = 0;
                configData.V8ControllerOptions.DualCustodyTime = 0;
                configData.V8ControllerOptions.CardToPinTime = 0;
            }

            var conversionData = await PrepareConversionData(umsDevice, configData, targetType, userId);
            if (conversionData == null)
            {
                _error = "Failed to prepare DGP conversion data";
                return null;
            }

            conversionData.nacConfig.CommonDgpOptions.Model = 0;
            conversionData.nacConfig.CommonDgpOptions.Mode = NacMode.OFFLINE;
            conversionData.nacConfig.CommonDgpOptions.Flags = configData.CommonDgpOptions?.Flags ?? 0;
            conversionData.nacConfig.AdvancedOptionsData = new NacAdvancedOptionsData
            {
                InterlockTimer = 3000,
                TransformerSize = 1,
                BatterySize = 1,
                Options = 0,
            };

            foreach (var oldDgpAddress in conversionData.assignedDgps)
            {
                // Example: for StdToMedDGP, addresses 1 and 2 become entries named "DWI 1" and
                // "DWI 2", and address 3 stays "StdDGP 3". Any other target type makes every entry
                // StdDGP.
                var dgpModel = ((oldDgpAddress == 1 || oldDgpAddress == 2) && targetType == ConvertDeviceType.StdToMedDGP)
                    ? DgpModel.DWI
                    : DgpModel.StdDGP;
                conversionData.nacConfig.NacAssignedDgps.Add(new NacAssignedDgpDto
                {
                    Address = oldDgpAddress,
                    Name = $"{(dgpModel == DgpModel.DWI ? "DWI " : "StdDGP ")}{oldDgpAddress}",
                    DeviceModel = (ushort)dgpModel,
                    Options = 1
                });
            }

            // newDgp is the same instance as umsDevice, so these type, model and UID changes alter
            // the caller's entity.
            var newDgp = umsDevice;
            newDgp.Type = DeviceType.ECS;
            newDgp.Model = (short)(targetType == ConvertDeviceType.MedToStdDGP ? (int)DeviceType.ECS : (int)DeviceType.ECM_POA);
            // A device lacking ParentId or Address throws here.
            newDgp.DeviceUid = UidHelper.BuildDeviceUid(newDgp.Type, newDgp.ParentId!.Value, newDgp.Address!.Value);

            // When deferred, nothing is persisted here, and the returned pair carries the prepared
            // config and the retyped device.
            if (!deferAssignedSave)
            {
                BuildNacAssignedRases(conversionData);
                await UpdateSubDeviceConfigAsync(newDgp, JsonSerializer.Serialize(conversionData.nacConfig));
                await SaveNacConfigDataAsync(newDgp, conversionData.nacConfig, userId);
            }

            return (conversionData, newDgp);
        }
    }
}
