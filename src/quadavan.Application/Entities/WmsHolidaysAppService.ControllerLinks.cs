/*
 * Lists controllers with a count of their linked Wiegand devices and builds each controller's
 * device assignments from link records. GetAllControllers gets the controller page from the
 * devices service. It then adds per-row data by querying the link and device repositories.
 * GetControllerHolidays and GetControllerHolidaysBackground build the same result: the first uses
 * the injected repositories, the static second a database context passed in by the caller.
 * GetHolidayLimitAsync reads the Wiegand maximum for the controller's panel model.
 */
using Microsoft.Extensions.Logging;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using Abp.UI;
using System;
using quadavan.EntityFrameworkCore;
using Abp.Authorization.Users;
using Newtonsoft.Json;
using NUglify.Helpers;

using quadavan.Entities.Dtos;

namespace quadavan.Entities
{


    public partial class WmsHolidaysAppService : quadavanHolidaysTimezonesCommonList, IWmsHolidaysAppService
    {
        public async Task<PagedResultDto<ControllerDeviceUsageDto>> GetAllControllers(GetControllerLinkInput input)
        {
            var controllers = await _devicesAppService.GetAll(new GetWmsDevicesInput
            {
                DeviceTypeFilter = DeviceType.CONTROLLER,
                Filter = input.Filter,
                OnlySelected = input.OnlySelected
            });

            // Matches on the link's DeviceId. Each controller row below looks up its own RecordNo
            // for this device.
            var recordNo = _tzLinkRepository.GetAll().Where(link => link.DeviceId == input.DeviceId).Select(link => link.RecordNo).ToArray();

            // Only whether the array is empty matters below. If the requested device has no link
            // at all, every row gets a null RecordNo and no per-row lookup is made.
            int? nodeRecordNo = recordNo.IsNullOrEmpty() ? null : recordNo[0];
    
            // The total comes from the devices service result, not from the number of rows built
            // in the loop.
            var totalCount = controllers.TotalCount;

            var controllersDto = new List<ControllerDeviceUsageDto>();
            foreach (var controller in controllers.Items)
            {
                // One count query runs per controller. It counts link rows whose device is
                // Wiegand, without Distinct, so a device linked twice counts twice. Example: a
                // controller with three links, two to Wiegand devices, gets 2.
                var deviceCount = (from link in _tzLinkRepository.GetAll()
                                   join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                   where
                                   link.ControllerId == controller.Id &&
                                   dev.Type == DeviceType.WIEGAND_PROTOCOL
                                   select link.DeviceId).Count();

                // The cast to int? makes FirstOrDefault return null rather than 0 when this
                // controller has no link to the requested device.
                var controllerDto = new ControllerDeviceUsageDto
                {
                    Name = controller.Name,
                    Id = controller.Id,
                    DeviceCount = deviceCount,
                    Selected = controller.Selected,
                    RecordNo = nodeRecordNo == null ? null : _tzLinkRepository.GetAll().Where(link => link.DeviceId == input.DeviceId && link.ControllerId == controller.Id).Select(link => (int?)link.RecordNo).FirstOrDefault()
                };
                controllersDto.Add(controllerDto);
            }

            return new PagedResultDto<ControllerDeviceUsageDto>(totalCount, controllersDto);
        }
        public async Task<ControllerDevicesDto> GetControllerHolidays(EntityDto input)
        {
            var controllerHolidaysDto = new ControllerDevicesDto
            {
                ControllerId = input.Id,
                Devices = new List<DeviceAssignedDto>()
            };
            // The join filters to Wiegand devices. Links whose device row is missing are dropped
            // too.
            var links = await (from link in _tzLinkRepository.GetAll()
                               join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                               where
                               link.ControllerId == input.Id &&
                               dev.Type == DeviceType.WIEGAND_PROTOCOL
                               select link).ToArrayAsync();

            links.ForEach(link =>
            {
                // Id and DeviceId both carry the link's DeviceId, and Address and RecordNo both
                // carry its RecordNo.
                controllerHolidaysDto.Devices.Add(
                    new DeviceAssignedDto { Id = link.DeviceId, Address = link.RecordNo, DeviceId = link.DeviceId, Name = link.Name, RecordNo = link.RecordNo }
                    );
            });
            return controllerHolidaysDto;
        }

        public async Task<int> GetHolidayLimitAsync(int controllerId)
        {
            var controller = await _deviceRepository.GetAsync(controllerId);


            // Model.Value throws if the controller's Model is null. The cast turns the stored
            // number into a PanelModel before the limits lookup.
            return _serviceResourceManager.GetModelSupportLimitsInfo((PanelModel)controller.Model.Value).Max[DeviceType.WIEGAND_PROTOCOL];
        }

        /// <summary>
        /// Being static, this takes the database context from its caller rather than from the
        /// service instance. Its query and mapping match GetControllerHolidays.
        /// </summary>
        public static async Task<ControllerDevicesDto> GetControllerHolidaysBackground(EntityDto input, quadavanDbContext db)
        {
            var controllerHolidaysDto = new ControllerDevicesDto
            {
                ControllerId = input.Id,
                Devices = new List<DeviceAssignedDto>()
            };
            var links = await (from link in db.TimezoneHolidayLinks
                               join dev in db.Devices on link.DeviceId equals dev.Id
                               where
                               link.ControllerId == input.Id &&
                               dev.Type == DeviceType.WIEGAND_PROTOCOL
                               select link).ToArrayAsync();

            links.ForEach(link =>
            {
                controllerHolidaysDto.Devices.Add(
                    new DeviceAssignedDto { Id = link.DeviceId, Address = link.RecordNo, DeviceId = link.DeviceId, Name = link.Name, RecordNo = link.RecordNo }
                    );
            });
            return controllerHolidaysDto;
        }
    }
}
