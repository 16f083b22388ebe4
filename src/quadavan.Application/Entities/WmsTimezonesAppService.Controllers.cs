using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsTimezonesAppService
    {
        /// <summary>
        /// IWmsTimezonesAppService.GetTimezoneByAddressForEdit: the time zone lookup of GetTimeZoneByAddressAsync.
        /// </summary>
        public Task<TimezoneForEditDto> GetTimezoneByAddressForEdit(UmsDeviceLinkedInput input)
        {
            return GetTimeZoneByAddressAsync(input);
        }

        /// <summary>
        /// Brings the controller's time zone links in line with input.Devices: links of time zones not listed
        /// are removed, listed time zones without a link get one (from input.Address on, else the lowest free
        /// record). The links are written by UpdateControllerTimezones once the unit of work has completed, so
        /// a time zone created in the same request is there to link.
        /// </summary>
        public async Task CreateOrUpdateControllerTimezones(ControllerTimezonesForEditDto input)
        {
            var userId = (int)GetCurrentUser().Id;
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(userId);
            var operatorRegionId = input.RegionIdInAuditLog ?? await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            var current = await GetTimezoneHollidayLinkListAsync(input.ControllerId);
            var removed = current.Select(x => x.DeviceId).Except(input.Devices).ToList();

            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                if (removed.Count > 0)
                {
                    await UpdateControllerTimezones(new ControllerTimezonesForEditDto
                    {
                        ControllerId = input.ControllerId,
                        Devices = removed,
                        DbActionType = DbActionType.Deleted,
                        RegionIdInAuditLog = operatorRegionId
                    }, false, userId, operatorRegionId);
                }

                await UpdateControllerTimezones(input, true, userId, operatorRegionId);
            };
        }

        /// <summary>
        /// Per controller (the one given, or all), how many time zones it holds; controllers outside the
        /// operator's regions are left out unless the operator has full access.
        /// </summary>
        public async Task<IList<ControllerDeviceUsageDto>> GetAllControllerTimezones(EntityDto<int?> input)
        {
            var userInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var result = new List<ControllerDeviceUsageDto>();
            var controllers = await _deviceRepository.GetAll()
                .Where(dev => dev.Type == DeviceType.Controller &&
                              (!input.Id.HasValue || input.Id.Value == 0 || dev.Id == input.Id) &&
                              (userInfo.FullAccess || dev.RegionId == null || userInfo.RegionIds.Contains(dev.RegionId.Value)))
                .ToListAsync();

            foreach (var controller in controllers)
            {
                var count = await _tzLinkRepository.GetAll()
                    .Join(_deviceRepository.GetAll(), link => link.DeviceId, dev => dev.Id, (link, dev) => new { link, dev })
                    .CountAsync(x => x.link.ControllerId == controller.Id && x.dev.Type == DeviceType.Timezone);

                result.Add(new ControllerDeviceUsageDto
                {
                    Id = controller.Id,
                    Name = controller.Name,
                    DeviceCount = count
                });
            }

            return result;
        }

        /// <summary>
        /// After the unit of work of EditController has completed: the queued panel config messages go out.
        /// </summary>
        private async void AsyncCompleted(object sender, System.EventArgs args)
        {
            if (!_configMsgs.IsNullOrEmpty())
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
            }
        }

        /// <summary>
        /// After a time zone delete has committed: the Delete commands queued for its controller links go to
        /// the panels.
        /// </summary>
        private void ReloadConfig(int timezoneId)
        {
            if (_configMsgs.IsNullOrEmpty())
            {
                return;
            }

            _logger.LogInformation("Reload config of timezone {id} on {count} controller links", timezoneId, _configMsgs.Count);
            _ = PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
        }
    }
}
