using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// Converts a legacy 4-door controller into a NAC of the target type. The controller
        /// service does the conversion (ConvertDevice: the DGP, its NAC configuration, doors and
        /// readers, in one transaction, with the success or failure event); the result tells whether
        /// it answered with a migration status.
        /// </summary>
        public virtual async Task<MigrationDto> Convert4DC2NAC(int deviceId, ConvertDeviceType targetType)
        {
            var result = new MigrationDto(deviceId);
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(deviceId);
            if (umsDevice == null)
            {
                result.Error = L("RecordNotExists");
                return result;
            }

            if (!ValidateNacConversion(umsDevice))
            {
                result.Error = "Conversion failed: " + umsDevice.Name;
                return result;
            }

            var status = await PanelCommsServiceClient.ConvertDeviceRequestAsync(new DeviceActionMsg
            {
                ControllerId = UidHelper.GetControllerId(umsDevice.DeviceUid),
                Actions = new List<DeviceCommandAction>
                {
                    new DeviceCommandAction
                    {
                        ControlCommand = ControlCommand.UpgradeDevice,
                        DeviceUid = umsDevice.DeviceUid,
                        UserId = AbpSession.UserId ?? 0,
                        TenantId = AbpSession.TenantId,
                        ExtraParameters = new List<ActionParameter>
                        {
                            new ActionParameter { ActionParameterType = ActionParameterType.UMSINT, Value = ((int)targetType).ToString() }
                        }
                    }
                }
            });

            result.Result = !string.IsNullOrEmpty(status);
            if (!result.Result)
            {
                result.Error = "Conversion failed: " + umsDevice.Name;
            }

            return result;
        }

        /// <summary>
        /// One step of converting a CH panel into a discovery panel: Validate checks the panel,
        /// Convert rewrites it (ConvertDiscoveryHelper: buses, expansion devices, comms paths,
        /// UltraSync options). The result carries the step's error and warnings.
        /// </summary>
        public virtual async Task<MigrationDto> ConvertCh2Discovery(int deviceId, ConvertDeviceStep step)
        {
            var result = new MigrationDto(deviceId);
            var umsDevice = await _deviceRepository.FirstOrDefaultAsync(deviceId);
            if (umsDevice == null)
            {
                result.Error = L("RecordNotExists");
                return result;
            }

            _error = null;
            _warnings = new List<string>();
            result.Result = step == ConvertDeviceStep.Validate
                ? await ValidateDiscoveryConversion(umsDevice)
                : await ConvertDiscoveryHelper(umsDevice, ConvertDeviceType.Discovery);
            result.Error = _error;
            result.Warnings = _warnings;
            return result;
        }

        /// <summary>
        /// The batch job ProcessInBackground starts once the request has recorded the user and
        /// tenant. The device list has no batch job of its own; the services built on it that start
        /// one (controller enrolment) override this.
        /// </summary>
        protected virtual Task ProcessBatchBackgoundWorker()
        {
            return Task.CompletedTask;
        }

        // The device list has no assigned and unassigned sides; the services built on it that have
        // them (a controller's regions, holidays, timezones, credential groups) override these.
        protected override Task<bool> AssignSelectedItems(int id, DeviceType deviceType)
        {
            throw new NotSupportedException();
        }

        protected override Task<bool> UnassignSelectedItems(int id, DeviceType deviceType)
        {
            throw new NotSupportedException();
        }

        protected override Task<PagedResultDto<DeviceDto>> GetAssignedList(ListCommonInput input)
        {
            throw new NotSupportedException();
        }

        protected override Task<PagedResultDto<DeviceDto>> GetUnassignedList(ListCommonInput input)
        {
            throw new NotSupportedException();
        }
    }
}
