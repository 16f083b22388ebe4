using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The list members of the time zone service (WmsTimezonesAppService.2.cs, left out of the build, has
    /// them over another data model), on the device and link tables, as the holiday service has them.
    /// </summary>
    public partial class WmsTimezonesAppService
    {
        /// <summary>
        /// The lowest time zone record number from 1 to the controller model's limit that no time zone link of
        /// the controller uses, 25 to 41 being reserved (as UpdateControllerTimezones hands them out); -1 when
        /// every slot is taken.
        /// </summary>
        protected override async Task<int> GetNextAvailableNumber(quadavanDbContext db, int controllerId)
        {
            var controller = await db.Devices.FirstOrDefaultAsync(x => x.Id == controllerId);
            var max = GetMaxTimezoneAllowed((PanelModel)controller.Model.Value);
            var used = (await GetTimezoneHollidayLinkListAsync(controllerId, db)).Select(x => x.RecordNo).ToHashSet();

            for (var i = 1; i <= max; i++)
            {
                if ((i < 25 || i > 41) && !used.Contains(i))
                {
                    return i;
                }
            }

            return -1;
        }

        public async Task<int> SelectAll(GetAllWmsCommonsInput input)
        {
            return await UpdateSelectAll(input, !string.IsNullOrWhiteSpace(input.Filter));
        }

        public async Task DeleteSelectedItems()
        {
            // Panel messages and the audit log go out only after the unit of work has completed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchDeleteBackground, CancellationToken.None);
            };

            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;

            var regionIds = await _regionsAppService.GetRegionIdsByOperatorAsync(_userId);
            _operatorRegionId = await _regionsAppService.GetInternalGeneratedRegionAsync(regionIds);

            var query = await GetAllQuery(new GetAllWmsCommonsInput { OnlySelected = true }, false);

            // At most 5000 ids are passed to the list service in one call.
            var list = await query.Select(dev => dev.Id).Take(5000).ToListAsync();
            await _listAppService.StartExecute(list);
        }

        private async Task ProcessBatchDeleteBackground()
        {
            if (!_configMsgs.IsNullOrEmpty())
            {
                await PanelCommsServiceClient.SendMultipleConfigRequestAsync(_configMsgs);
            }

            await SendAuditLog();
        }

        private IQueryable<TimezoneForViewDto> ToTimezoneView(IQueryable<UmsDeviceConfigCommon> query)
        {
            return query.Select(x => new TimezoneForViewDto
            {
                Id = x.Id,
                Name = x.Name,
                Address = x.Address,
                Selected = x.Selected
            });
        }

        public async Task<PagedResultDto<TimezoneForViewDto>> GetAll(GetAllWmsCommonsInput input)
        {
            var query = ToTimezoneView(await GetAllQuery(input, false));

            var totalCount = await query.CountAsync();
            var results = await query
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id asc" : input.Sorting)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<TimezoneForViewDto>(totalCount, results);
        }

        public async Task InitialiseList(InitListDto initListDto)
        {
            await _listAppService.InitialiseAssignedList(initListDto);
        }

        /// <summary>
        /// Assigns the time zone to the controllers selected in the list set up by InitialiseList; false when
        /// a selected controller has no free time zone slot (the others still get it, after the unit of work).
        /// </summary>
        [HttpPost]
        public async Task<bool> UpdateAssignedController(int timezoneId)
        {
            var timezone = await _deviceRepository.FirstOrDefaultAsync(timezoneId);
            if (timezone == null)
            {
                throw new UserFriendlyException(L("DeviceNotFound"));
            }

            _timezoneId = timezoneId;
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;

            return await AssignSelectedItems(timezoneId, DeviceType.Controller);
        }

        public Task<PagedResultDto<ControllerDeviceUsageDto>> GetAllControllers(GetControllerLinkInput input)
        {
            return GetControllerLinks(input);
        }

        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            return await (await GetAllQuery(new GetAllWmsCommonsInput(), false)).CountAsync();
        }

        protected override async Task<IList<int>> GetAllQuery<T>(T param)
        {
            var input = param as GetAllWmsCommonsInput;
            var query = ToTimezoneView(await GetAllQuery(input, false));

            // Only the first 5000 ids in sort order are returned, the default order being name ascending.
            var records = await query
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting)
                .PageBy(new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 })
                .ToListAsync();

            return records.Select(x => x.Id).ToList();
        }
    }
}
