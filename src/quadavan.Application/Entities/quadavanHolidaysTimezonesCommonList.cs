/*
 * Lists controllers that are or are not linked to one holiday or time zone record, and links or
 * unlinks a user's selected controllers to that record. A TimezoneHolidayLink row ties them: its
 * DeviceId is the record and its ControllerId the controller. List and select-all calls store
 * input.Id in _recordId, build a filtered device query, then sort, page and mark each row's
 * selection state from the shared selected list. Assign and unassign calls store the record id,
 * prepare the selected list, and hook background work to the unit of work's Completed event. That
 * work adds or removes links, saves every ten controllers, writes audits, clears the user's
 * TzHoliday custom map rows and sends Create or Delete config messages to the panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using quadavan.Auditing;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.Services;
using Microsoft.EntityFrameworkCore;
using Abp.Collections.Extensions;
using quadavan.ServiceCore.Api;
using Microsoft.Extensions.Logging;
using System.Linq.Dynamic.Core;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public abstract partial class quadavanHolidaysTimezonesCommonList : quadavanOperationListAppServiceBase<DeviceDto>
    {

        /// <summary>
        /// Read when the holiday or time zone record itself is loaded.
        /// </summary>
        readonly IRepository<Site> _siteRepository;
        /// <summary>
        /// Source of the link rows that decide assigned versus unassigned.
        /// </summary>
        readonly IRepository<TimezoneHolidayLink> _tzLinkRepository;
        readonly ILogger _logger;
        /// <summary>
        /// Passed to UidHelper.BuildDeviceUid, so link UIDs carry the subclass's device type.
        /// </summary>
        protected DeviceType _deviceType;

        protected quadavanHolidaysTimezonesCommonList(IListAppService listAppService, IRepository<Device> deviceRepository, IRepository<CustomMap> customMapRepository, IRepository<Site> siteRepository, IRepository<TimezoneHolidayLink> tzLinkRepository, ILogger logger, DeviceType deviceType)
            : base(listAppService, customMapRepository)
        {
            _deviceRepository = deviceRepository;
            _siteRepository = siteRepository;
            _tzLinkRepository = tzLinkRepository;
            _logger = logger;
            _deviceType = deviceType;
        }
        /// <summary>
        /// Returns the next free record number on controller controllerId; callers treat any value
        /// of zero or less as "no free slot" and skip or refuse the assignment.
        /// </summary>
        abstract protected Task<int> GetNextAvailableNumber(quadavanDbContext db, int controllerId);

        /// <summary>
        /// Each WhereIf applies only when its list is non-empty, so empty lists mean no filtering;
        /// the final Where keeps devices that have a link with ControllerId equal to their id and
        /// DeviceId equal to _recordId. _recordId is read when the query runs, so callers must set
        /// it first.
        /// </summary>
        async Task<IQueryable<Device>> GetAllAssignedQuery(ListCommonInput input)
        {

            var filteredDevices = _deviceRepository.GetAll()
                .WhereIf(input.DeviceGroups.Count > 0, x => input.DeviceGroups.Contains(x.BelongsToGroup)) // Find by device group
                .WhereIf(input.DeviceInterlockGroups.Count > 0, x => input.DeviceInterlockGroups.Contains(x.InterlockGroup)) // Find by interlock
                .WhereIf(input.DeviceIoLinkGroups.Count > 0, x => input.DeviceIoLinkGroups.Contains(x.IoLinkGroup)) // Find by IO linkage
                .WhereIf(input.OnlySelected is true, x => input.OnlySelectedIds.Contains(x.Id)) // For getting all selected byt not visible
                .WhereIf(input.DeviceTypes.Count > 0, x => input.DeviceTypes.Contains(x.Type)) // Find by device type
                .WhereIf(input.DeviceStatusList.Count > 0, x => input.DeviceStatusList.Contains(x.Status)) // Find by device status
                .Where(x => null != _tzLinkRepository.GetAll().Where(tzlink => tzlink.ControllerId == x.Id && tzlink.DeviceId == _recordId).FirstOrDefault());

            // Nothing is awaited before this; the task is complete at once and the query is still
            // unexecuted.
            return await Task.FromResult(filteredDevices);
        }
        /// <summary>
        /// Same filters as GetAllAssignedQuery, but keeps devices with no link to _recordId; the
        /// two lists are disjoint for the same record.
        /// </summary>
        async Task<IQueryable<Device>> GetAllUnassignedQuery(ListCommonInput input)
        {

            var filteredDevices = _deviceRepository.GetAll()
                .WhereIf(input.DeviceGroups.Count > 0, x => input.DeviceGroups.Contains(x.BelongsToGroup)) // Find by device group
                .WhereIf(input.DeviceInterlockGroups.Count > 0, x => input.DeviceInterlockGroups.Contains(x.InterlockGroup)) // Find by interlock
                .WhereIf(input.DeviceIoLinkGroups.Count > 0, x => input.DeviceIoLinkGroups.Contains(x.IoLinkGroup)) // Find by IO linkage
                .WhereIf(input.OnlySelected is true, x => input.OnlySelectedIds.Contains(x.Id)) // For getting all selected byt not visible
                .WhereIf(input.DeviceTypes.Count > 0, x => input.DeviceTypes.Contains(x.Type)) // Find by device type
                .WhereIf(input.DeviceStatusList.Count > 0, x => input.DeviceStatusList.Contains(x.Status)) // Find by device status
                .Where(x => null == _tzLinkRepository.GetAll().Where(tzlink => tzlink.ControllerId == x.Id && tzlink.DeviceId == _recordId).FirstOrDefault());

            return await Task.FromResult(filteredDevices);
        }

        /// <summary>
        /// Sorting is a dynamic LINQ string, so a column name that does not exist fails when the
        /// query is built. The total comes from the unpaged query, while only one page is turned
        /// into DTOs and marked with selection state.
        /// </summary>
        async Task<PagedResultDto<DeviceDto>> ProcessResponseAsync(ListCommonInput input, IQueryable<Device> filteredDevices)
        {
            // A null or empty Sorting falls back to "name asc".
            var pagedAndFilteredDevice = filteredDevices
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting)
                .PageBy(input);

            var resultQuery = pagedAndFilteredDevice
                .Select(x => TranferToListDto(x));

            // Counted before paging so the pager sees every match, not only this page.
            var resultCount = await filteredDevices.CountAsync();
            var result = await resultQuery.ToListAsync();

            // add visible on top
            foreach (var device in result)
            {

                // For a list of int, Find returns 0 when nothing matches, which is why the test
                // below compares with 0; an id of 0 would read as "not selected".
                var itemFinder = _selectedList.Find(item => item == device.Id); // on current selected list?

                // On the list and in select-all mode: "true" or "false" by the select-all state.
                // On the list otherwise: "true". Not on the list but in select-all mode: "true" or
                // "changingStatus". Otherwise IsSelected keeps the value TranferToListDto gave it.
                if (itemFinder != 0)
                    device.IsSelected = _selectedChangeAll ?
                        (_selectedChangeAllState ? true : false).ToString().ToLower() :
                        "true"; // This will set the device as ready to go state on.
                else if (_selectedChangeAll) // if select all
                {
                    device.IsSelected = (_selectedChangeAllState ? "true" : "changingStatus");
                }

                // Removing visible ids leaves _selectedList holding only selected ids that are not
                // on this page, which the total below relies on.
                _selectedList.Remove(device.Id); // remove from visible list

            }

            // Example: not in select-all mode, 50 matches and 3 ids left in the list give 47. In
            // select-all mode with the state off the total is 0.
            _selectedTotal = _selectedChangeAll ?
                (_selectedChangeAllState ? resultCount - _selectedList.Count : 0) :
                resultCount - _selectedList.Count;

            return new PagedResultDto<DeviceDto>(
                resultCount,
                result
            );
        }
        
        /// <summary>
        /// _recordId must be set before the query is built, since both query builders filter on it.
        /// </summary>
        protected override async Task<PagedResultDto<DeviceDto>> GetAssignedList(ListCommonInput input)
        {
            // The list is of the holiday or time zone in input.Id, marked with the user's selection.
            _recordId = input.Id;
            await InitRegionFilterAndSelection();

            var filteredDevices = await GetAllAssignedQuery(input);

            return await ProcessResponseAsync(input, filteredDevices);


        }
        /// <summary>
        /// The helper gets an id-list loader and the query builder, both reading _recordId set just
        /// before.
        /// </summary>
        protected override async Task<int> SelectAllAssigned(ListCommonInput input)
        {
            _recordId = input.Id;
            return await SelectAllAssignedHelper<Device>(input, GetAllAssignedItemsQuery<ListCommonInput>, GetAllAssignedQuery);
        }
        /// <summary>
        /// A param that is not a ListCommonInput becomes null and fails on the first filter access.
        /// Ids come back in the list's own sort order, capped at the first 5000 matches.
        /// </summary>
        private async Task<IList<int>> GetAllAssignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredDevices = await GetAllAssignedQuery(input);
            var devices = await filteredDevices
                    .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting)
                    .PageBy(new PagedResultRequestDto
                    {
                        MaxResultCount = 5000, // for device filtering, this will be the optimum number
                        SkipCount = 0
                    })
                .ToListAsync();
            return devices
                .Select(x => x.Id)
                .ToList();
        }

        /// <summary>
        /// Unassigned counterpart of GetAssignedList, sharing the same paging and selection
        /// marking.
        /// </summary>
        protected override async Task<PagedResultDto<DeviceDto>> GetUnassignedList(ListCommonInput input)
        {
            // The list is of the holiday or time zone in input.Id, marked with the user's selection.
            _recordId = input.Id;
            await InitRegionFilterAndSelection();

            // Just get everything for filtered device
            var filteredDevices = await GetAllUnassignedQuery(input);

            // Process the respons
            return await ProcessResponseAsync(input, filteredDevices);
        }
        /// <summary>
        /// assign: true marks this as the unassigned side. When everything ends up selected, the
        /// count is recomputed over all unassigned controllers with no filters. Example: 120
        /// unassigned and result.Count 5 return 115.
        /// </summary>
        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            _recordId = input.Id;

            // Get all selected items and remove selections
            var result = await this.UpdateSelectAll<ListCommonInput>(input, GetAllUnassignedItemsQuery<ListCommonInput>, assign: true);

            if(result.SelectedAll)
            {
                // Empty collections, not null, are needed because the query reads Count on each
                // list; Id is left unset here, and _recordId was already set above.
                var unassignedQuery = await GetAllUnassignedQuery(new ListCommonInput
                {
                    DeviceGroups = [],
                    DeviceInterlockGroups = [],
                    DeviceIoLinkGroups = [],
                    DeviceTypes = [],
                    DeviceStatusList = []
                });
                // _recordId still holds input.Id here, so the recount is for the same record.
                result.Count = await unassignedQuery.CountAsync() - result.Count;
            }

            return result.Count; // new count
        }
        /// <summary>
        /// Same as GetAllAssignedItemsQuery but over controllers with no link to the record.
        /// </summary>
        private async Task<IList<int>> GetAllUnassignedItemsQuery<T>(T param)
        {
            var input = param as ListCommonInput;
            var filteredDevices = await GetAllUnassignedQuery(input);
            var devices = await filteredDevices
                    .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting)
                    .PageBy(new PagedResultRequestDto
                    {
                        MaxResultCount = 5000, // for device filtering, this will be the optimum number
                        SkipCount = 0
                    })
                .ToListAsync();
            return devices
                .Select(x => x.Id)
                .ToList();
        }

        // Assign/Unassign to Map
        private int _recordId = 0;
        /// <summary>
        /// True during assign and false during unassign; GetSelectedItemsQuery uses it to pick the
        /// unassigned or assigned query when all items are selected.
        /// </summary>
        protected bool _assignSelectedItems = false;

        /// <summary>
        /// Loads the record's existing links, then asks for a free number only for selected
        /// controllers not yet linked. Every controller is checked with no early exit; any result
        /// of zero or less makes the whole check false, and an empty selection returns true.
        /// </summary>
        protected async Task<bool> CheckAssignmentLimit()
        {
            var controllerHolidayList = await (from link in _tzLinkRepository.GetAll()
                                               join dev in _deviceRepository.GetAll() on link.DeviceId equals dev.Id
                                               where link.DeviceId == _recordId
                                               select link).ToListAsync();

            bool result = true;

            foreach (int id in _selectedList)
            {

                if (null == controllerHolidayList.Find(item => item.ControllerId == id))
                {
                    // A new context per controller, disposed at the end of each iteration.
                    using var db = quadavanServiceDbContext.CreateDbContext();
                    int intRecord = await GetNextAvailableNumber(db, id);
                    if (intRecord <= 0)
                    {
                        await _deviceRepository.FirstOrDefaultAsync(x => x.Id == id);
                        result = false;
                    }
                }

            }// foreach

            return result;
        }

        /// <summary>
        /// The repository argument is ignored; selection always comes from devices of type
        /// Controller.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery<U>(IRepository<U> a)
        {
            return GetSelectedItemsQuery(_deviceRepository, DeviceType.Controller); // get the correct repository type!
        }

        /// <summary>
        /// The handler is registered before the limit check, so the background work runs when the
        /// unit of work completes whatever CheckAssignmentLimit returns.
        /// </summary>
        protected override async Task<bool> AssignSelectedItems(int recordId, DeviceType _)
        {
            // Bulk operation - notify after a transaction
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                // Long work to be done here
                // Unwrap awaits the background work itself, so its failure is logged, not lost.
                try
                {
                    // StartNew over an async method yields Task<Task>; the work runs on the thread
                    // pool, apart from the finished unit of work.
                    await Task.Factory.StartNew(AssignedControllersBackground, CancellationToken.None).Unwrap();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Holiday/timezone controller list work failed for {id}", _recordId);
                }

                return;
            };

            // Set after subscribing, but the handler reads _recordId and _selectedList only when
            // it runs, after these assignments.
            _recordId = recordId;
            _assignSelectedItems = true;

            // Prepare filtered and select controller ids
            await PrepareSelectedList(DeviceType.Controller);

            // check whether every selected controller has a free slot
            return await CheckAssignmentLimit();
        }

        /// <summary>
        /// Uses its own DbContext because the request's unit of work has finished. If the record no
        /// longer exists nothing happens, custom map cleanup included. Controllers that already
        /// have a link are skipped without a toast.
        /// </summary>
        private async Task AssignedControllersBackground()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var device = await db.Devices.FirstOrDefaultAsync(x => x.Id == _recordId); // holiday id

                if (null != device)
                {
                    List<SendConfigMsg> cfgMessages = new();

                    // Get all controller doors map links
                    var controllerHolidayList = await (from link in db.TimezoneHolidayLinks
                                                       join dev in db.Devices on link.DeviceId equals dev.Id
                                                       where link.DeviceId == _recordId
                                                        select link)
                                            .ToListAsync();

                    // List ids for checking existing mappings
                    List<int> processList = new();

                    // assign selected list
                    foreach (var id in _selectedList)
                    {
                        if (null == controllerHolidayList.Find(item => item.ControllerId == id))
                        {
                            // Numbers are allocated per controller; links added in the current
                            // batch stay unsaved until the next SaveChangesAsync.
                            int intRecord = await GetNextAvailableNumber(db, id);
                            if (intRecord > 0)
                            {
                                _logger.LogInformation("Add holiday/timezone {id} to controller {cid}", _recordId, id);
                                await db.TimezoneHolidayLinks.AddAsync(new TimezoneHolidayLink()
                                {
                                    RecordNo = intRecord,
                                    ControllerId = id,
                                    DeviceId = _recordId
                                });

                                cfgMessages.Add(new SendConfigMsg()
                                {
                                    ConfigCommand = ConfigCommand.Create,
                                    DeviceUid = UidHelper.BuildDeviceUid(_deviceType, id, intRecord)
                                });

                                // audit log
                                var deviceUid = UidHelper.BuildDeviceUid(_deviceType, id, intRecord);

                                // One audit entry per new link, built from the record device and
                                // the link's UID.
                                var audit = await AuditHelper.CreateUmsAuditInfoBackground(device, deviceUid,
                                    DbActionType.Added, db, _userId);

                                await AuditHelper.SendAuditLog(audit);
                            }
                            else
                            {
                                // Sent once per controller with no free number, so several
                                // failures give several toasts.
                                await NotificationServiceClient.NotifyToastMessageAsync(new ToastNotificationMsg()
                                {
                                    UserId = _userId,
                                    TenantId = _tenantId,
                                    ResourceTextMessage = "UnableToAssignToControllers"

                                });
                            }
                        }
                        // Every selected id counts toward the batch, linked or not, so a save
                        // happens after each tenth id.
                        processList.Add(id);

                        // Process map links in batches
                        if (10 == processList.Count())
                        {
                            // update group member count
                            await ClearInProgessList(db, processList);
                            // all good
                            processList.Clear(); // just clear for now

                            // Example: 23 selected ids give saves after the 10th and 20th; the
                            // last 3 are saved after the loop.
                            await db.SaveChangesAsync();
                        }

                    }
                    // Remove from list!
                    await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MapType.TzHoliday}");
                    // The DELETE above runs at once as a parameterized command outside change
                    // tracking; this save commits links left from the last partial batch.
                    await db.SaveChangesAsync();

                    // Config messages go out only after the links are saved, in one batched
                    // request.
                    if (null != cfgMessages && !cfgMessages.IsNullOrEmpty())
                        await PanelCommsServiceClient.SendMultipleConfigRequestAsync(cfgMessages);
                }
            }
        }

        /// <summary>
        /// Unlike assignment there is no slot check, so this always returns true once the selection
        /// is prepared.
        /// </summary>
        protected override async Task<bool> UnassignSelectedItems(int recordId, DeviceType _)
        {
            // Bulk operation - notify after a transaction
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                // Unassign holidays from controllers
                // Unwrap awaits the background work itself, so its failure is logged, not lost.
                try
                {
                    // Runs the removal off the completed unit of work, as in
                    // AssignedControllersBackground.
                    await Task.Factory.StartNew(UnassignedControllersBackground, CancellationToken.None).Unwrap();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Holiday/timezone controller list work failed for {id}", _recordId);
                }

                return;
            };

            
            _recordId = recordId;
            _assignSelectedItems = false;

            // Prepare filtered and select controller ids
            await PrepareSelectedList(DeviceType.Controller);

            return true;
        }

        /// <summary>
        /// Removes the record's link from each selected controller that has one; controllers
        /// without a link are skipped but still count toward the batch of ten. The Delete message
        /// uses the RecordNo stored on the link, so the panel drops the same slot it was given.
        /// </summary>
        private async Task UnassignedControllersBackground()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var device = await db.Devices.FirstOrDefaultAsync(x => x.Id == _recordId);
                if (null != device)
                {
                    List<SendConfigMsg> cfgMessages = new();

                    // Get all controller timezone / holiday map links
                    var controllerTimezoneHolidayList = await (from link in db.TimezoneHolidayLinks
                                                               join dev in db.Devices on link.DeviceId equals dev.Id
                                                               where link.DeviceId == _recordId
                                                               select link)
                                            .ToListAsync();

                    // List ids for checking existing mappings
                    List<int> processList = new();

                    // unassign selected list
                    foreach (var id in _selectedList)
                    {
                        // Looked up in the list loaded once above, not per controller from the
                        // database.
                        var controllerTzHoliday = controllerTimezoneHolidayList.Find(item => item.ControllerId == id);

                        if (null != controllerTzHoliday)
                        {
                            // remove map first
                            _logger.LogInformation("Delele holiday/timezone {id} from controller {cid}", _recordId, controllerTzHoliday.ControllerId);
                            // Only marked for deletion; the row is removed at the next
                            // SaveChangesAsync.
                            db.TimezoneHolidayLinks.Remove(controllerTzHoliday);

                            // send remove command to device
                            cfgMessages.Add(new SendConfigMsg()
                            {
                                ConfigCommand = ConfigCommand.Delete,
                                DeviceUid = UidHelper.BuildDeviceUid(_deviceType, controllerTzHoliday.ControllerId, controllerTzHoliday.RecordNo)
                            });

                            // audit log!
                            var deviceUid = UidHelper.BuildDeviceUid(_deviceType, id, controllerTzHoliday.RecordNo);
                            // One Deleted audit entry per removed link.
                            var audit = await AuditHelper.CreateUmsAuditInfoBackground(device, deviceUid, DbActionType.Deleted, db, _userId);
                            await AuditHelper.SendAuditLog(audit);

                        }

                        processList.Add(id);

                        // Process map links in batches
                        if (10 == processList.Count())
                        {
                            // update group member count
                            await ClearInProgessList(db, processList);
                            // all good
                            processList.Clear(); // just clear for now

                            await db.SaveChangesAsync();
                        }

                    }
                    // Remove from list!
                    await db.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MapType.TzHoliday}");
                    // Commits removals left from the last partial batch, as in the assign path.
                    await db.SaveChangesAsync();

                    // Delete messages are sent only after the removals are saved.
                    if (null != cfgMessages && !cfgMessages.IsNullOrEmpty())
                        await PanelCommsServiceClient.SendMultipleConfigRequestAsync(cfgMessages);
                }
            }
        }

        /// <summary>
        /// In select-all mode the base selection is narrowed to controllers in the state the action
        /// needs: unlinked ones when assigning, linked ones when unassigning. Example: assigning
        /// with base ids 1, 2 and 3, where 2 is already linked, gives 1 and 3.
        /// </summary>
        protected override IQueryable<int> GetSelectedItemsQuery(IRepository<Device> repo, DeviceType checkDeviceType)
        {

            // For Selecting ALL
            if (_allSelected)
            {
                // OnlySelected with the base ids limits the query to the user's selection, and the
                // empty lists turn off the other filters.
                var input = new ListCommonInput
                {
                    Id = _recordId,
                    DeviceGroups = [],
                    DeviceInterlockGroups = [],
                    DeviceIoLinkGroups = [],
                    DeviceTypes = [],
                    DeviceStatusList = [],
                    OnlySelected = true,
                    OnlySelectedIds = base.GetSelectedItemsQuery(_deviceRepository, DeviceType.Controller).ToList()
                };
                Task<IQueryable<Device>>? results = null;
                if (_assignSelectedItems)
                {
                    results = GetAllUnassignedQuery(input);
                } else
                {
                    results = GetAllAssignedQuery(input);
                }

                // Result does not block here because both query builders return an already
                // completed task.
                return results.Result.Select(x => x.Id).AsQueryable();
            }

            // Without select-all the base selection query is used as is.
            return base.GetSelectedItemsQuery(_deviceRepository, DeviceType.Controller); // get the correct repository type!

        }

    }
}
