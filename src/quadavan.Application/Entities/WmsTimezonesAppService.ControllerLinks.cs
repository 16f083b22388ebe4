/*
 * Lists controller devices with a count of the reader devices linked to each, returns the reader
 * links of one controller for display, and gathers the link rows of a controller's readers. Each
 * method reads the timezone link repository joined to the device repository on the link's DeviceId
 * and keeps only devices of Reader type. The two later methods first store the current user in the
 * shared _userId field, then use that user's region ids and login permission to decide which
 * readers are visible.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Timing;
using Abp.Domain.Uow;
using System.Linq;
using quadavan.Authorization;
using Abp.Authorization.Users;
using quadavan.Entities.Dtos;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Abp.Runtime.Session;
using quadavan.MultiTenancy;
using quadavan.ServiceCore.Shared;
using System.Text.Json;
using Newtonsoft.Json;

namespace quadavan.Entities
{
    public partial class WmsTimezonesAppService : quadavanHolidaysTimezonesCommonList, IWmsTimezonesAppService
    {
        
        public async Task<PagedResultDto<ControllerDeviceUsageDto>> GetControllerLinks(GetControllerLinkInput input)
        {
            // The devices service does the filtering and paging of controllers; its TotalCount is
            // used as the page total while each returned item is rebuilt below.
            var allControllerDevices = await _devicesAppService.GetAll(new GetWmsDevicesInput
            {
                DeviceTypeFilter = DeviceType.Controller,
                Filter = input.Filter,
                OnlySelected = input.OnlySelected});

            // Matches the link's own Id, not its DeviceId, against input.DeviceId, and reads only
            // RecordNo.
            var linkRecordNoQuery = _tzLinkRepository.GetAll()
                .Where(link => link.Id == input.DeviceId)
                .Select(link => link.RecordNo);

            var firstLinkRecordNo = linkRecordNoQuery.ToArray();
            
            // With no matching link this is null; otherwise it is the first match's RecordNo. The
            // same value is put on every controller row built in the loop.
            var linkRecordNo = !firstLinkRecordNo.IsNullOrEmpty() ?  (int?)firstLinkRecordNo[0] : null;

            int totalCount = allControllerDevices.TotalCount;
            List<ControllerDeviceUsageDto> output = new List<ControllerDeviceUsageDto>();
            
            foreach (var controller in allControllerDevices.Items)
            {
                // Runs one count query per controller. It counts link rows rather than distinct
                // devices, so a reader linked to this controller twice adds 2.
                var deviceCount = _tzLinkRepository.GetAll()
                    .Join(_deviceRepository.GetAll(),
                        link => link.DeviceId,
                        dev => dev.Id,
                        (link, dev) => new {link, dev}
                    )
                    .Where(h=> h.link.ControllerId == controller.Id && (int)h.dev.Type == (int)DeviceType.Reader) //count only device normal reader
                    .Select(h=>h.link.DeviceId)
                    .Count();
                
                var controllerDto = new ControllerDeviceUsageDto
                {
                    Name = controller.Name,
                    Id = controller.Id,
                    DeviceCount = deviceCount,
                    Selected = controller.Selected,
                    RecordNo = linkRecordNo
                };
                
                output.Add(controllerDto);
            }
            
            // totalCount describes all matching controllers, while output holds only the page the
            // devices service returned.
            return new PagedResultDto<ControllerDeviceUsageDto>(totalCount,output);
        }
        
        public async Task<ControllerTimezonesDto> GetControllerTimezones(EntityDto input)
        {
            _userId = (int)GetCurrentUser().Id;
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
            var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(_userId);

            // A reader is visible if the user has full access, if region 1 is among the operator's
            // regions, if the reader's own region is among them, or if the reader has no region.
            // Rows are ordered by RecordNo so the list comes back in record order.
            var query = _tzLinkRepository.GetAll()
                .Join(
                    _deviceRepository.GetAll(),
                    link => link.DeviceId,
                    dev => dev.Id,
                    (link, dev) => new { link, dev }
                )
                .Where(h => h.link.ControllerId == input.Id && (int)h.dev.Type == (int)DeviceType.Reader)
                .Where(h =>
                    (currentPermission != null && currentPermission.FullAccess) ||
                    regionIds.Contains(1) || regionIds.Contains((int)h.dev.RegionId) ||
                    h.dev.RegionId == null
                )
                .OrderBy(h => h.link.RecordNo)
                .Select(h => new
                {
                    h.link.RecordNo,
                    h.dev.Id,
                    h.dev.Address,
                    h.dev.Name
                });

            var output = new ControllerTimezonesDto { ControllerId = input.Id, Timezones = new List<AssignedTimezone>() };
            var timezonesForViewDto = await query.ToListAsync();
            var controllerRecord = await _deviceRepository.GetAsync(input.Id);
            timezonesForViewDto.ForEach(x =>
            {
                // Assigned is derived from RecordNo alone. RecordNo 0 gives TzId 0 and Assigned
                // false, and RecordNo 3 gives TzId 3 and Assigned true.
                AssignedTimezone assignedTimezone = new AssignedTimezone
                {
                    TzId = x.RecordNo,
                    DevId = x.Id,
                    DevAddr = x.Address,
                    DevName = x.Name,
                    Assigned = x.RecordNo != 0
                };
                output.Timezones.Add(assignedTimezone);
            });
            return output;
        }
        
        /// <summary>
        /// Uses the same visibility rule as GetControllerTimezones, except that a reader with no
        /// region is tested as region 1 through RegionId ?? 1.
        /// </summary>
        protected virtual async Task<List<TimezoneHolidayLink>> GetTimezoneLinks(int controllerId)
        {
            _userId = (int)GetCurrentUser().Id;
            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
            var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(_userId);
            
            // This joins on DeviceId, so the type and region filters test the linked device.
            var linkQuery = _tzLinkRepository.GetAll()
                .Join(
                    _deviceRepository.GetAll(),
                    link => link.DeviceId,
                    dev => dev.Id,
                    (link, dev) => new { link, dev }
                )
                .Where(h => h.link.ControllerId == controllerId && (int)h.dev.Type == (int)DeviceType.Reader)
                .Where(h =>
                    (currentPermission != null && currentPermission.FullAccess) ||
                    regionIds.Contains(1) || regionIds.Contains(h.dev.RegionId ?? 1) ||
                    h.dev.RegionId == null
                )
                .Select(h => h.link.DeviceId);

            // linkQuery is not run on its own; Contains turns it into a subquery of this query.
            // The outer filter matches on DeviceId only, so links that tie these readers to other
            // controllers are returned as well.
            var links = await _tzLinkRepository.GetAll().Where(h => linkQuery.Contains(h.DeviceId)).ToListAsync();

            return links;
        }
    }
}
