/*
 * Deletes a timezone-holiday device and reports holiday usage per controller. Delete removes every
 * controller link that points at the holiday, collects one DeleteTzLink config message per link in
 * _configHolidays, deletes the device, then resolves the operator's internally generated region
 * and raises a Deleted event with it. It also writes _userId and _operatorRegionId, which are
 * shared fields of the partial class. GetControllerUsageDtosAsync lists the controllers the
 * current user may see and counts the holiday links on each.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using Abp.Domain.Uow;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.Holidays", "Pages.Controllers")]
    public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
    {
        #region for display
        public async Task<ApiResponse> Delete(EntityDto input)
        {
            // The handler fires only when the surrounding unit of work completes, so this log line
            // appears only if the deletion commits.
            _unitOfWorkManager.Current.Completed += (sender, args) =>
            {
                _logger.LogInformation("Delele holiday {id}", input.Id);
            };

            var existholiday = await _deviceRepository.FirstOrDefaultAsync(input.Id);
            // Unknown ids and devices of other types skip all work but still get the OK response
            // below.
            if (existholiday != null && (int)existholiday.Type == (int)DeviceType.TimezoneHolidays)
            {
                // Reset on each call, so messages from an earlier delete are not carried over.
                _configHolidays = new List<SendConfigMsg>();
                var controllerTimeZones = await _tzLinkRepository.GetAll().Join(_deviceRepository.GetAll(), link => link.DeviceId, dev => dev.Id, (link, dev) => new {link = link, dev = dev})
                    .Where(h => h.link.DeviceId == input.Id).Select(h => h.link).ToListAsync();

                foreach (var h in controllerTimeZones)
                {
                    _logger.LogInformation("Delele holiday {id} from controller {cid}", input.Id, h.ControllerId);
                    await _tzLinkRepository.DeleteAsync(h.Id);
                    // The uid combines the holiday type with the link's controller id and record
                    // number, identifying the slot on that controller.
                    _configHolidays.Add(new SendConfigMsg()
                    {
                        ConfigCommand = ConfigCommand.DeleteTzLink, 
                        DeviceUid = UidHelper.BuildDeviceUid(DeviceType.TimezoneHolidays, h.ControllerId, h.RecordNo)
                    });
                }

                // Links are removed first, so no link is left pointing at a deleted device.
                await _deviceRepository.DeleteAsync(existholiday.Id);
                
                // The cast narrows the user id to int; the region lookups that follow take this
                // value.
                _userId = (int)GetCurrentUser().Id;
                var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
                _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

                 await RaiseDbActionEventAsync(DeviceType.TimezoneHolidays, DbActionType.Deleted, existholiday.Id, existholiday.Name, _operatorRegionId);
            }

            return new ApiResponse() { StatusCode = ServiceCore.Shared.StatusCode.OK };
        }
        
        public async Task<IList<quadavan.Entities.Dtos.ControllerDeviceUsageDto>> GetControllerUsageDtosAsync(EntityDto<int?> input)
        {
            var userInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            List<quadavan.Entities.Dtos.ControllerDeviceUsageDto> result = new();
            // Id null or 0 selects all controllers; for example Id 5 selects only controller 5. A
            // controller is visible with full access, when it has no region, or when its region is
            // among the user's regions.
            var controllerDevices = await _deviceRepository.GetAll().Where(dev => (int)dev.Type == (int)DeviceType.Controller &&
                                                                            (!input.Id.HasValue || input.Id.Value == 0 || dev.Id == input.Id) &&
                                                                            (userInfo.FullAccess ||
                                                                             dev.RegionId == default(int?) ||
                                                                             userInfo.RegionIds.Contains((int)dev.RegionId))).ToListAsync();
            foreach (var controller in controllerDevices)
            {
                var usedHolidays = await _tzLinkRepository.GetAll().Join(_deviceRepository.GetAll(), link => link.DeviceId, dev => dev.Id, (link, dev) => new {link = link, dev = dev})
                    .Where(h => h.link.ControllerId == controller.Id && (int)h.dev.Type == (int)DeviceType.TimezoneHolidays).Select(h => h.link.DeviceId).ToArrayAsync();

                result.Add(new quadavan.Entities.Dtos.ControllerDeviceUsageDto()
                {
                    Id = controller.Id, 
                    Name = controller.Name, 
                    DeviceCount = usedHolidays.Length
                });
            }
            return result;
        }
        #endregion
    }
}
