/*
 * Keeps a controller's regions, holidays and timezones in line with what an operator checked in a
 * selection list, and queues selected devices for batch work. The Initialise methods fill that
 * list from the controller's current links. The Update and StartBatchProcessing methods then save
 * the request's data in instance fields (_controllerId, _userId, _tenantId, _selectedList). They
 * also attach a handler to the current unit of work's Completed event, which starts the matching
 * background method on its own task. Each background method opens its own database context,
 * compares the selection with the stored links and applies only the difference, so an Initialise
 * call is expected before its Update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Entities
{
    /// <summary>
    /// The controller's assigned regions, holidays and timezones (Initialise*List / UpdateAssigned*),
    /// the credential listing, the model limits, and the helpers the enrolment and list code call.
    /// </summary>
    public partial class WmsControllersAppService
    {
        /// <summary>
        /// The ids taken out of a select-all selection; the list queries leave them out.
        /// </summary>
        private List<int> _deselectedList;

        /// <summary>
        /// With select-all, the stored ids are the exclusions: they go to _deselectedList and
        /// _selectedList is left for the select-all query to fill.
        /// </summary>
        protected override async Task ValidateSelectedList(IList<DeviceType> checkDeviceTypes)
        {
            // The base check runs first, and _deselectedList is cleared on every call so
            // exclusions from an earlier selection never carry into this one.
            await base.ValidateSelectedList(checkDeviceTypes);
            _deselectedList = null;
            if (_allSelected)
            {
                // Entries of 0 are dropped from the exclusions; for example, stored ids {0, 5, 7}
                // with select-all give _deselectedList {5, 7} and a null _selectedList.
                _deselectedList = _selectedList.Where(id => id != 0).ToList();
                _selectedList = null;
            }
        }

        /// <summary>
        /// Changing controllers needs the controller edit permission.
        /// </summary>
        private async Task TestWriteAccess()
        {
            await PermissionChecker.AuthorizeAsync(AppPermissions.Pages_Controllers_Edit);
        }

        /// <summary>
        /// Marks the selected devices in progress (their status shows progressCode) and queues them
        /// as this user's AssignDevice rows, which ProcessBatchBackgoundWorker works through once
        /// the request's unit of work has committed.
        /// </summary>
        private async Task StartBatchProcessing(EventCode progressCode)
        {
            // User and tenant are read here, while the request's session is still available, and
            // every queue row below is keyed to this user id.
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            await PrepareSelectedList(await GetSelectionType());

            // Each selected id gets one AssignDevice row (PrimaryId the user, ItemId the device)
            // whether or not a device with that id is found.
            foreach (var id in _selectedList)
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    MapType = MappingType.AssignDevice,
                    PrimaryId = _userId,
                    ItemId = id,
                    TenantId = _tenantId,
                });

                var device = await _deviceRepository.FirstOrDefaultAsync(id);
                // An id with no matching device keeps its queue row but gets no status update.
                if (device != null)
                {
                    await EventServiceClient.UpdateStatusAsync(device.DeviceUid, new List<int> { (int)progressCode });
                }
            }

            // Completed is raised only after the unit of work commits, so the rows inserted above
            // are stored before the worker starts, and the request does not wait for it.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessBatchBackgoundWorker, CancellationToken.None);
            };
        }

        [HttpPost]
        public async Task<PagedResultDto<DeviceDto>> GetAllForCredential(GetWmsDevicesInput input)
        {
            // Credentials are held by controllers only, whatever filter the caller sent.
            input.DeviceTypeFilter = DeviceType.Controller;
            // The caller's DeviceTypeFilter is overwritten, so only controllers are listed.
            return await base.GetAll(input);
        }

        public Task<ModelSupportLimitsDto> GetModelSupportLimits(int controllerId)
        {
            return GetDeviceModelDetails(controllerId);
        }

        public async Task InitialiseHolidayList(InitListDto initListDto)
        {
            // The three holiday device types all load links of the single Holidays type; any other
            // type leaves the list untouched.
            if (initListDto.DeviceType == DeviceType.Holidays || initListDto.DeviceType == DeviceType.Holiday || initListDto.DeviceType == DeviceType.WmsHoliday)
            {
                await InitialiseLinkedList(initListDto, DeviceType.Holidays);
            }
        }

        public async Task InitialiseTimezoneList(InitListDto initListDto)
        {
            if (initListDto.DeviceType == DeviceType.Timezone || initListDto.DeviceType == DeviceType.WmsTimezone)
            {
                await InitialiseLinkedList(initListDto, DeviceType.Timezone);
            }
        }

        /// <summary>
        /// The holidays or timezones the controller's table already links start out checked.
        /// </summary>
        private async Task InitialiseLinkedList(InitListDto initListDto, DeviceType linkedType)
        {
            await _listAppService.InitialiseAssignedList(initListDto);
            // The rows InitialiseAssignedList added are saved before the selection update that
            // checks some of them.
            await _unitOfWorkManager.Current.SaveChangesAsync();

            // Only links of linkedType are checked, so a controller's holidays and timezones,
            // stored in the same link table, are kept apart.
            var selectedList = await (from link in _tzLinkRepository.GetAll()
                                      join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                      where link.ControllerId == initListDto.RecordId && dev.Type == linkedType
                                      select new ListItem() { Id = link.DeviceId, Checked = true }).ToListAsync();
            await _listAppService.UpdateSelection(new ListSelectionDto() { ListItems = selectedList });
        }

        /// <summary>
        /// The controller's regions become the ones checked in the list InitialiseRegionList set up.
        /// </summary>
        [HttpPost]
        public async Task UpdateAssignedRegions(int controllerId)
        {
            // The handler is attached before the fields are set, but it runs only after the
            // commit, by which time PrepareSelectedList has filled _selectedList.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessAssignedRegionsBackground, CancellationToken.None);
            };
            _controllerId = controllerId;
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            await PrepareSelectedList(DeviceType.Region);
        }

        private async Task ProcessAssignedRegionsBackground()
        {
            // The background method runs after the request's unit of work has completed, so it
            // uses a context of its own.
            using var db = quadavanServiceDbContext.CreateDbContext();
            var controller = await db.Devices.FirstOrDefaultAsync(d => d.Id == _controllerId);
            if (controller != null)
            {
                // A null selection counts as empty, so every region map of the controller is
                // removed.
                var selected = _selectedList ?? new List<int>();
                var assigned = await db.RegionMaps
                    .Where(map => map.MapType == RegionMapType.WmsControllerMap && map.PrimaryId == _controllerId)
                    .ToListAsync();

                // Example: maps for regions {1, 2} and selection {2, 3} remove region 1, add
                // region 3 and keep region 2 unchanged.
                db.RegionMaps.RemoveRange(assigned.Where(map => !selected.Contains(map.RegionId)));
                // Distinct stops an id that appears twice in the selection from adding two maps.
                foreach (var regionId in selected.Except(assigned.Select(map => map.RegionId)).Distinct())
                {
                    db.RegionMaps.Add(new RegionMap
                    {
                        MapType = RegionMapType.WmsControllerMap,
                        PrimaryId = _controllerId,
                        RegionId = regionId,
                        CreatorUserId = _userId,
                    });
                }

                await db.SaveChangesAsync();
                // The permission refresh gets the full selection, not just the regions that
                // changed.
                _servicePermissionManager.RefreshRegionsPermission(selected);
            }

            // This user's InprogressPanelList rows are deleted even when the controller is no
            // longer found.
            await db.CustomMaps.Where(x => x.MapType == MappingType.InprogressPanelList && x.PrimaryId == _userId).ExecuteDeleteAsync();
        }

        /// <summary>
        /// The controller's holidays become the ones checked in the list InitialiseHolidayList set up.
        /// </summary>
        [HttpPost]
        public async Task UpdateAssignedHolidays(int controllerId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessAssignedHolidaysBackground, CancellationToken.None);
            };
            _controllerId = controllerId;
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            // The operator's region id is stored in a field because both background calls need it
            // after the request has ended.
            await SetOperatorRegionId(_userId);
            await PrepareSelectedList(new List<DeviceType> { DeviceType.Holidays, DeviceType.Holiday, DeviceType.WmsHoliday });
        }

        private async Task ProcessAssignedHolidaysBackground()
        {
            var (added, removed) = await GetLinkChanges(DeviceType.Holidays);
            // Removals are sent before additions, and a service is not called when its list is
            // empty.
            if (removed.Count > 0)
            {
                await _holidaysAppService.UnassignSelectedHolidaysToDeviceBackground(
                    new ControllerHolidaysForEditDto { ControllerId = _controllerId, Devices = removed }, _userId, _operatorRegionId);
            }
            if (added.Count > 0)
            {
                await _holidaysAppService.AssignSelectedHolidaysToDeviceBackground(
                    new ControllerHolidaysForEditDto { ControllerId = _controllerId, Devices = added }, _userId, _operatorRegionId);
            }
        }

        /// <summary>
        /// The controller's timezones become the ones checked in the list InitialiseTimezoneList set up.
        /// </summary>
        [HttpPost]
        public async Task UpdateAssignedTimezones(int controllerId)
        {
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessAssignedTimezonesBackground, CancellationToken.None);
            };
            _controllerId = controllerId;
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;
            await SetOperatorRegionId(_userId);
            await PrepareSelectedList(new List<DeviceType> { DeviceType.Timezone, DeviceType.WmsTimezone });
        }

        private async Task ProcessAssignedTimezonesBackground()
        {
            var (added, removed) = await GetLinkChanges(DeviceType.Timezone);
            // Same order as for holidays: unassign first, then assign, each only when its list has
            // items.
            if (removed.Count > 0)
            {
                await _timezonesAppService.UnassignSelectedTimezonesToDeviceBackground(
                    new ControllerTimezonesForEditDto { ControllerId = _controllerId, Devices = removed }, _userId, _operatorRegionId);
            }
            if (added.Count > 0)
            {
                await _timezonesAppService.AssignSelectedTimezonesToDeviceBackground(
                    new ControllerTimezonesForEditDto { ControllerId = _controllerId, Devices = added }, _userId, _operatorRegionId);
            }
        }

        /// <summary>
        /// The selected items of linkedType the controller's table lacks, and the linked ones no
        /// longer selected.
        /// </summary>
        private async Task<(List<int> added, List<int> removed)> GetLinkChanges(DeviceType linkedType)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var linked = await (from link in db.TimezoneHolidayLinks
                                join dev in db.Devices on link.DeviceId equals dev.Id
                                where link.ControllerId == _controllerId && dev.Type == linkedType
                                select link.DeviceId).ToListAsync();
            // A null selection counts as empty, which marks every linked item of this type as
            // removed.
            var selected = _selectedList ?? new List<int>();
            // Example: selection {4, 5, 5} and links {5, 6} give added {4} and removed {6}; Except
            // already returns each id only once.
            return (selected.Except(linked).Distinct().ToList(), linked.Except(selected).Distinct().ToList());
        }
    }
}
