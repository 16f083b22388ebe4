/*
 * Assembles configuration views and conversion inputs for devices from stored per-device config
 * rows in this part of the WMS devices application service. One method gathers the config JSON of
 * lift inputs, lift outputs and door-lift readers that share a lift's parent and address, and
 * joins it with already grouped lift options. Another reads a controller's config row for one
 * device type and parses it through a handler from the config data factory. A third builds
 * conversion data whose timing is either loaded from stored UMS timing options or zeroed. A fourth
 * records the current user and tenant in shared fields before starting queued work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Entities.Dtos;
using DeviceType = quadavan.ServiceCore.Shared.DeviceType;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService : quadavanOperationListAppServiceBase<Dtos.DeviceDto>, IWmsDevicesAppService
    {
        /// <summary>
        /// Returns the grouped lift options unchanged, plus readers, mapped inputs and mapped
        /// outputs built from the config JSON of related devices; when groupedData is null the
        /// option properties are null but the three lists are still empty lists, never null.
        /// </summary>
        private async Task<NacLiftCombinedDto> GetNacLiftCombinedData(Device device, quadavan.ServiceCore.Shared.NacLiftGroupedData groupedData)
        {
            var result = new NacLiftCombinedDto
            {
                AccessOptionsData = groupedData?.AccessOptionsData,
                GeneralOptionsData = groupedData?.GeneralOptionsData,
                HLLOptionsData = groupedData?.HLLOptionsData,
                Override = groupedData?.Override,
                SecurityKeyOverride = groupedData?.SecurityKeyOverride,
                Readers = new List<NacDoorLiftReaderDto>(),
                MappedInputs = new List<NacLiftMappedInputsDto>(),
                MappedOutputs = new List<NacLiftMappedOutputsDto>()
            };

            // Filter by prefix patterns in SQL
            // Pattern: 130.{parentId}.{address}. for inputs
            // Pattern: 131.{parentId}.{address}. for outputs
            // Pattern: 44.{parentId}.{address}. for readers
            var uidInputMapPrefix = $"{(int)DeviceType.LIFTINPUT}.{device.ParentId}.{device.Address}.";
            var uidOutputPrefix = $"{(int)DeviceType.LIFTOUTPUT}.{device.ParentId}.{device.Address}.";
            var uidReaderPrefix = $"{(int)DeviceType.DOOR_LIFT_READER}.{device.ParentId}.{device.Address}.";
            // Related devices must share the lift's parent, be one of the three types, have
            // non-null config and have a UID containing one of the prefixes. For example, ParentId
            // 7 and Address 3 give "130.7.3." for inputs, and the trailing dot keeps a device at
            // address 30 ("130.7.30.") from matching. Contains matches the prefix anywhere in the
            // UID, not only at its start.
            var relatedDevices = await (from dev in _deviceRepository.GetAll()
                                        join cfg in _deviceConfigRepository.GetAll()
                                            on dev.Id equals cfg.DeviceId
                                        where dev.ParentId == device.ParentId
                                              && cfg.ConfigData != null
                                              &&
                                              (dev.Type == DeviceType.LIFTINPUT 
                                              ||dev.Type == DeviceType.LIFTOUTPUT 
                                              ||dev.Type == DeviceType.DOOR_LIFT_READER)
                                              && (dev.DeviceUid.Contains(uidInputMapPrefix) ||
                                                  dev.DeviceUid.Contains(uidOutputPrefix) ||
                                                  dev.DeviceUid.Contains(uidReaderPrefix))
                                        select new
                                        {
                                            dev.Id,
                                            dev.Type,
                                            dev.Name,
                                            dev.Address,
                                            cfg.ConfigData
                                        }).ToListAsync();

            foreach (var item in relatedDevices)
            {
                // The SQL filter drops only null config, so empty strings are skipped here before
                // deserializing.
                if (string.IsNullOrEmpty(item.ConfigData))
                    continue;

                switch (item.Type)
                {
                    // Address.Value throws if the related device has no address. Only readers also
                    // take the device name; inputs and outputs below get just the address.
                    case DeviceType.DOOR_LIFT_READER:
                        var reader = System.Text.Json.JsonSerializer.Deserialize<NacDoorLiftReaderDto>(item.ConfigData);
                        reader.Address = item.Address.Value;
                        reader.Name = item.Name;
                        result.Readers.Add(reader);
                        break;

                    case DeviceType.LIFTINPUT:
                        var inputMapData = System.Text.Json.JsonSerializer.Deserialize<NacLiftMappedInputsDto>(item.ConfigData);
                        inputMapData.Address = item.Address.Value;
                        result.MappedInputs.Add(inputMapData);
                        break;

                    case DeviceType.LIFTOUTPUT:
                        var outputMapData = System.Text.Json.JsonSerializer.Deserialize<NacLiftMappedOutputsDto>(item.ConfigData);
                        outputMapData.Address = item.Address.Value;
                        result.MappedOutputs.Add(outputMapData);
                        break;
                }
            }

            return result;
        }


        /// <summary>
        /// Finds the first config row for the controller whose SubType equals the device type. It
        /// returns null when there is none, the raw ConfigData string when the factory has no
        /// handler for the type, or otherwise the handler's parsed object, so callers must handle
        /// three result shapes.
        /// </summary>
        private async Task<object> GetGroupedData(int controllerId, quadavan.ServiceCore.Shared.DeviceType deviceType)
        {
            var configEntity = await _deviceConfigRepository.FirstOrDefaultAsync(x =>
                x.DeviceId == controllerId && x.SubType == (int)deviceType);

            if (configEntity == null)
                return null;

            var handler = quadavan.Services.ConfigDataParser.ConfigDataFactory.Instance.GetHandler(deviceType, 0);
            
            if (handler == null)
            {
                return configEntity.ConfigData;
            }

            var parsedData = handler.Parse(configEntity.ConfigData);

            // Special case for systemOptions - need to add TZ
            if (parsedData != null && deviceType == DeviceType.SYSTEM_OPTIONS)
            {
                var systemOptions = (quadavan.ServiceCore.Shared.SystemOptionsData)parsedData;
                
                // The enrollment row is looked up by SubType alone, not by controller, so the
                // first enrollment config of any device supplies the time zone.
                var enrollmentEntity = await _deviceConfigRepository.FirstOrDefaultAsync(x =>
                    x.SubType == (int)quadavan.ServiceCore.Shared.DeviceType.ENROLLMENT);

                if (enrollmentEntity != null && !string.IsNullOrEmpty(enrollmentEntity.ConfigData))
                {
                    var enrollmentConfig = System.Text.Json.JsonSerializer.Deserialize<quadavan.ServiceCore.Shared.EnrollmentConfig>(enrollmentEntity.ConfigData);
                    // A null LocationTimezoneId falls back to 0x200. The cast to ushort keeps only
                    // the low 16 bits, so ids above 65535 wrap around.
                    systemOptions.TZ = (ushort)(enrollmentConfig.LocationTimezoneId ?? 0x200);
                }
            }

            return parsedData;
        }
        /// <summary>
        /// Stores the current user's id, cast to int, and the session's tenant id in instance
        /// fields before any work starts, so both are set by the time the started task runs.
        /// </summary>
        async Task ProcessInBackground(Func<Task> action = null)
        {
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            // With no action given, the batch background worker is started instead.
            if (action != null)
                await Task.Factory.StartNew(action, CancellationToken.None);

            else
                await Task.Factory.StartNew(ProcessBatchBackgoundWorker, CancellationToken.None);
        }




        /// <summary>
        /// Builds conversion data that moves a device to the target type for the given user. It
        /// returns null only when timing is not zeroed and the combined gateway config lookup gives
        /// null.
        /// </summary>
        private async Task<(ConversionData data, Device device)?> GetConversionDataAsync(
     Device umsDevice,
     bool zeroTiming,
     quadavan.ServiceCore.Shared.ConvertDeviceType targetType,
     int userId,
     bool deferAssignedSave = false)
        {
            var umsV8Data = new V8ControllerOptionsGroupedData();
            // Stored UMS timing options are loaded in both branches, so the zeroed branch still
            // carries them while it replaces the intrusion and system options.
            var timingConfigEntity = await _deviceConfigRepository.FirstOrDefaultAsync(x =>
                x.DeviceId == umsDevice.Id && x.SubType == (int)DeviceType.UMSAPP_TIMING_OPTIONS);
            if (timingConfigEntity is not null && !string.IsNullOrEmpty(timingConfigEntity.ConfigData))
            {
                umsV8Data.TimingOptionsData =
                    System.Text.Json.JsonSerializer.Deserialize<UMSAppTimingOptionsData>(timingConfigEntity.ConfigData);
            }

            // Here Timing is always the loaded data, since the conditional inside the initializer
            // can only take its first arm in this branch.
            if (!zeroTiming)
            {
                var convertionData = new ConversionData
                {
                    DeviceObj = umsDevice,
                    TargetType = targetType,
                    UserId = (long)userId,
                    Timing = !zeroTiming ? umsV8Data : new V8ControllerOptionsGroupedData(),
                    DeferAssignedSave = deferAssignedSave
                };
                convertionData.UMSGateway = false;
                // GatewayType.Value throws if the device has no gateway type. The combined config
                // is used only as a presence check: a null result makes the method return null.
                var configData =
                    await GetCombinedConfigData(umsDevice.Id, umsDevice.IsGateway, umsDevice.GatewayType.Value,
                        ConfigLevel.Gateway);
                convertionData.UMSGateway = false;

                if (configData is not null)
                    return (convertionData, umsDevice);
            }
            else
            {
                // Fresh option objects replace any defaults, then each sensor their constructor
                // provides gets all tamper, input and tolerance timings set to 0.
                umsV8Data.IntrusionOptionsData = new UMSAppIntrusionOptionsData();
                umsV8Data.SystemOptionsData = new UMSAppSystemOptionsData();

                foreach (var item in umsV8Data.IntrusionOptionsData.Sensors)
                {
                    item.TamperOn = 0;
                    item.TamperOff = 0;
                    item.InputOn = 0;
                    item.InputOff = 0;
                    item.Tol = 0;
                }

                umsV8Data.SystemOptionsData.TuriEvent = 0;
                umsV8Data.SystemOptionsData.HBeatPeriod = 0;
                umsV8Data.SystemOptionsData.AccessTimerOS = 0;

                if (umsDevice.Type == DeviceType.DOOR_EXIT_READER ||
                    umsDevice.Type == DeviceType.DOOR_ENTRY_READER ||
                    umsDevice.Type == DeviceType.LIFT_READER ||
                    umsDevice.Type == DeviceType.AUX_READER ||
                    umsDevice.Type == DeviceType.DOOR_LIFT_READER)
                {
                    // Reader timers and schedules are zeroed only for reader device types, and
                    // only when the grouped data already holds a readers list, since nothing in
                    // this method assigns one.
                    if (umsV8Data.Readers != null)
                    {
                        foreach (var item in umsV8Data.Readers)
                        {
                            item.TimerAcc = 0;
                            item.TimerARW = 0;
                            item.TimerDis = 0;
                            item.TimerDSM = 0;
                            item.TimerHeldO = 0;
                            item.TimerLED = 0;
                            item.TimerLG = 0;
                            item.TimerNRW = 0;
                            item.TimerObut = 0;
                            item.TimerTZ = 0;
                            item.TimerUL = 0;
                            item.TimerVT = 0;
                            item.TimerWaitO = 0;
                            item.TimerWakeUp = 0;

                            item.SchedARW = 0;
                            item.SchedBLK = 0;
                            item.SchedDIS = 0;
                            item.SchedDSM = 0;
                            item.SchedDueO = 0;
                            item.SchedED = 0;
                            item.SchedEZ = 0;
                            item.SchedFTU = 0;
                            item.SchedHD = 0;
                            item.SchedHE = 0;
                            item.SchedLG = 0;
                            item.SchedND = 0;
                            item.SchedPV = 0;
                            item.SchedPW = 0;
                            item.SchedREL = 0;
                            item.SchedTA = 0;
                            item.SchedTP = 0;
                            item.SchedTZ = 0;
                            item.SchedUTL = 0;
                            item.SchedVT = 0;
                            item.SchedWKB = 0;
                        }
                    }
                }

                var convertionData = new ConversionData
                {
                    DeviceObj = umsDevice,
                    TargetType = targetType,
                    UserId = (long)userId,
                    Timing = umsV8Data,
                    DeferAssignedSave = deferAssignedSave
                };
                convertionData.UMSGateway = false;
                // Unlike the other branch, a null combined config does not stop the method here:
                // the zeroed conversion data is always returned.
                var configData =
                    await GetCombinedConfigData(umsDevice.Id, umsDevice.IsGateway, umsDevice.GatewayType.Value,
                        ConfigLevel.Gateway);
                convertionData.UMSGateway = false;

                return (convertionData, umsDevice);
            }

            // Reached only when timing is not zeroed and the combined config lookup returned null.
            return null;
        }




    }

}
