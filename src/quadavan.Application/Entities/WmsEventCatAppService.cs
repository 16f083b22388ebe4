/*
 * Exposes device event categories (per-event alarm settings such as priority, alarm monitoring,
 * API output, email and custom text) as paged lists, and lets them be edited or copied per device.
 * Each list method builds an in-memory or database query from the event category repository and
 * narrows it by the text filter. It then narrows by the current user's selected or unselected
 * items, read through the inherited GetSelected and GetUnselected helpers. When the list is not in
 * selected-only mode, non-empty unselected results are written back through
 * CreateOrUpdateUserDefaultEventCat, so reading a list can also store per-user state. Edits go
 * through CreateOrUpdateEventCatHelper: a row owned by the target device is updated in place, and
 * any other row is copied to a new row for that device. A shared audit helper collects the changes
 * and sends them once per edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Organizations;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AutoMapper.Internal;
using quadavan;
using quadavan.Auditing;
using quadavan.Authorization.Users;
using quadavan.Dto;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace quadavan.Entities
{
    public partial class WmsEventCatAppService : quadavanCommonListAppServiceBase, IWmsEventCatAppService
    {
        /// <summary>
        /// Event category rows; every list, edit and copy path in this service reads from or writes
        /// to this repository.
        /// </summary>
        private readonly IRepository<EventCategory> _eventCategoryRepository;
        /// <summary>
        /// One audit helper per service instance; InitEventCatAudit and AddEventCatChangesLog must
        /// run before SendAuditLog for the same edit, because the helper carries the pending entry
        /// between those calls.
        /// </summary>
        private EventCatAuditHelper _eventCatAuditHelper;
        /// <summary>
        /// Used to resolve the device list for bulk copy and to build the device query in
        /// GetDevicesQuery.
        /// </summary>
        private readonly WmsDevicesAppService _deviceAppService;
        private readonly IRepository<Site> _siteRepository;
        /// <summary>
        /// Initialized from the shared CachedManager instance rather than injected.
        /// </summary>
        private ICachedManager _cachedManager = CachedManager.Instance;

        /// <summary>
        /// Several dependencies are stored in fields inherited from the base list service
        /// (_servicePermissionManager, _unitOfWorkManager, _deviceRepository), which its selection
        /// helpers and GetAllQuery overrides rely on.
        /// </summary>
        public WmsEventCatAppService(
            IListAppService listAppService,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Device> deviceRepository,
            IRepository<CustomMap> customMapRepository,
            IRepository<EventCategory> eventCategoryRepository,
            IRepository<Site> siteRepository,
            IServicePermissionManager servicePermissionManager,
            WmsDevicesAppService deviceAppService) : base(listAppService, customMapRepository)
        {
            _servicePermissionManager = servicePermissionManager;
            _eventCategoryRepository = eventCategoryRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _deviceRepository = deviceRepository;
            _deviceAppService = deviceAppService;
            _siteRepository = siteRepository;
            // Created here rather than injected, so the audit state is not shared with other
            // service instances.
            _eventCatAuditHelper = new EventCatAuditHelper();
        }

        /// <summary>
        /// Delegates to the inherited UpdateSelectAll, telling it whether a non-blank text filter
        /// is active so the select-all applies to the filtered set rather than to every item.
        /// </summary>
        public async Task<int> SelectAll(GetDeviceEventsInput input)
        {
            bool isFiltered = !string.IsNullOrWhiteSpace(input.Filter);
            return await UpdateSelectAll(input, isFiltered);
        }

        /// <summary>
        /// Returns the user's default event list as AutomationEventDto rows, with the total taken
        /// from the unpaged query so the page count reflects every matching row.
        /// </summary>
        public async Task<PagedResultDto<AutomationEventDto>> GetAllDefaultEvents(GetAllWmsCommonsInput input)
        {
            // The returned query has already had the text filter and the user's unselected ids
            // applied.
            var query = await GetAllEventsQueryAsync(input);
            var devCount = query.Count();
            var pagedQuery = query
                // DynamicQueryableExtensions is from System.Linq.Dynamic.Core
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "DeviceType asc" : input.Sorting)
                .PageBy(input);

            var pagedList = pagedQuery.ToList();

            return new PagedResultDto<AutomationEventDto>(
                devCount,
                pagedList
            );
        }

        /// <summary>
        /// Removes every event whose code also appears among RCM or Region Controller events,
        /// matching by EventCode only, so a code that is shared by a normal device and an RCM is
        /// dropped from the list as well.
        /// </summary>
        private async Task<List<EventCatDto>> ExcludeOperatorAndRegionEvents(List<EventCatDto> eventCatDtos)
        {
            // GetEventsQuery is called with an empty input, so no text filter applies; it can
            // still store the user's unselected state as a side effect when that state is
            // non-empty.
            var operatorEvents = await (await GetEventsQuery(new GetOperatorEventsInput(), DeviceType.RCM)).Distinct().ToListAsync();
            var regionEvents = await (await GetEventsQuery(new GetRegionEventsInput(), DeviceType.RegionController)).Distinct().ToListAsync();
            eventCatDtos = eventCatDtos.ExceptBy(operatorEvents.Select(e => e.EventCode).ToList(), e => e.EventCode)
                .ExceptBy(regionEvents.Select(e => e.EventCode).ToList(), e => e.EventCode)
                .ToList();
            return eventCatDtos;
        }

        /// <summary>
        /// Works on a materialized list, so sorting and paging below run in memory rather than in
        /// the database.
        /// </summary>
        private async Task<PagedResultDto<EventCatDto>> GetDefaultDeviceEvents(GetDeviceEventsInput input)
        // Response when a specific device type is not given, we return filtered unique list based on event code
        {
            var query = await GetAllEventsQueryAsync(input);
            // DistinctBy keeps the first row met for each event code, so when several devices have
            // a row for the same code only one of them appears.
            var distinctDtos = (await query.ToListAsync()).DistinctBy(u => u.EventCode).ToList();
            List<EventCatDto> eventCatDtos = new List<EventCatDto>();
            foreach (var dto in distinctDtos)
            {
                // AutomationEventDto is converted to EventCatDto through the configured object
                // mapper before exclusion and paging.
                var eventCatDto = ObjectMapper.Map<EventCatDto>(dto);
                eventCatDtos.Add(eventCatDto);
            }
            // Do not show RCM and Region Controller events in list, these can only be accessed from the RCM and Region Controller pages
            eventCatDtos = await ExcludeOperatorAndRegionEvents(eventCatDtos);

            // Paging happens after the exclusion so that the page size is not reduced by rows
            // removed later; the total below also counts only what is left.
            var eventCatDtosPaged = eventCatDtos.AsQueryable()
            .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "EventText asc" : input.Sorting)
            .PageBy(input).ToList();

            return new PagedResultDto<EventCatDto>(
                eventCatDtos.Count,
                eventCatDtosPaged
            );
        }

        private async Task ExcludeOperatorAndRegionEvents(IQueryable<EventCatDto> eventCatDtos)
        {
            var operatorEvents = (await GetEventsQuery(new GetOperatorEventsInput(), DeviceType.RCM)).Distinct();
            var regionEvents = (await GetEventsQuery(new GetRegionEventsInput(), DeviceType.RegionController)).Distinct();
            eventCatDtos = eventCatDtos.ExceptBy(operatorEvents.Select(e => e.EventCode).ToList(), e => e.EventCode)
                .ExceptBy(regionEvents.Select(e => e.EventCode).ToList(), e => e.EventCode);
        }

        /// <summary>
        /// A non-positive DeviceId selects the device-independent list; otherwise the list is
        /// scoped to one device and its reset lists are rebuilt for display.
        /// </summary>
        public async Task<PagedResultDto<EventCatDto>> GetDeviceEvents(GetDeviceEventsInput input)
        {
            if (input.DeviceId <= 0)
                // Response when a specific device type is not given, we return filtered distinct list based on event code
                return await GetDefaultDeviceEvents(input);

            var query = await GetDeviceEventsQuery(input);

            var pagedQuery = query
                // DynamicQueryableExtensions is from System.Linq.Dynamic.Core
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "EventText asc" : input.Sorting)
                .PageBy(input);

            // Counted on the unpaged query so the client gets the total across all pages, not the
            // size of the current page.
            var count = query.Count();

            var pagedList = pagedQuery.ToList();

            foreach (var dto in pagedList)
            {
                // Data holds the reset list with ", " separators; ConvertResetList splits on the
                // comma, and int.TryParse accepts the leading space, so "3, 7" yields codes 3 and
                // 7.
                dto.ResetList = ConvertResetList(dto.Data);
            }

            return new PagedResultDto<EventCatDto>(
                count,
                pagedList
            );
        }
        /// <summary>
        /// Lists events whose derived device type is RCM, sorted and paged in memory, with the
        /// total taken before paging.
        /// </summary>
        public async Task<PagedResultDto<EventCatDto>> GetOperatorEvents(GetOperatorEventsInput input)
        {
            var eventList = await (await GetEventsQuery(input, DeviceType.RCM)).Distinct().ToListAsync();
            var pagedList = eventList.AsQueryable()
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "EventText asc" : input.Sorting)
                .PageBy(input).ToList();
            foreach (var dto in pagedList)
            {
                dto.ResetList = ConvertResetList(dto.Data);
            }

            return new PagedResultDto<EventCatDto>(
                eventList.Count(),
                pagedList
            );
        }
        /// <summary>
        /// Same flow as GetOperatorEvents, restricted to events whose derived device type is
        /// RegionController.
        /// </summary>
        public async Task<PagedResultDto<EventCatDto>> GetRegionEvents(GetRegionEventsInput input)
        {
            var eventList = await (await GetEventsQuery(input, DeviceType.RegionController)).Distinct().ToListAsync();
            var pagedList = eventList.AsQueryable()
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "EventText asc" : input.Sorting)
                .PageBy(input).ToList();
            foreach (var dto in pagedList)
            {
                dto.ResetList = ConvertResetList(dto.Data);
            }

            return new PagedResultDto<EventCatDto>(
                eventList.Count(),
                pagedList
            );
        }

        /// <summary>
        /// Builds a database-side query, so its Where clauses are translated to SQL until a caller
        /// materializes it. AbpSession.UserId.Value throws when there is no signed-in user, so this
        /// method needs an authenticated session.
        /// </summary>
        public async Task<IQueryable<AutomationEventDto>> GetAllEventsQueryAsync(GetAllWmsCommonsInput input)
        {
            var userId = (int)AbpSession.UserId.Value;

            // Only event codes known to the audit helper are listed; any other code in the table
            // is hidden.
            var matchedEventCodes = _eventCatAuditHelper.GetAllEventCodes();
            // The projection derives the device type by integer division: event code 1234 gives
            // 1234 / 500 = 2, then 2 * 500 = 1000, so each block of 500 codes maps to one device
            // type value.
            IQueryable<AutomationEventDto> queryResult = _eventCategoryRepository.GetAll()
            .Where(e => matchedEventCodes.Contains(e.EventCode))
            .Select(eventCat => new AutomationEventDto
            {
                Id = eventCat.Id,
                EventCode = eventCat.EventCode,
                EventText = String.IsNullOrEmpty(eventCat.CustomText) ? $"E{eventCat.EventCode}" : eventCat.CustomText,
                DeviceType = (DeviceType)((int)eventCat.EventCode / 500 * 500),
                AckRequired = eventCat.AckRequired,
                RestoralRequired = eventCat.RestoralRequired,
                FollowUpAckRequired = eventCat.FollowUpAckRequired,
                AlarmMonitor = eventCat.AlarmMonitor,
                ConfirmationTimer = eventCat.ConfirmationTimer,
                Flashing = eventCat.Flashing,
                Priority = eventCat.Priority,
                Color = eventCat.Color,
                Icon = eventCat.Icon,
                ResetList = eventCat.ResetList,
                RetainInStatus = eventCat.RetainInStatus,
                PushNotification = eventCat.PushNotification,
                RestoredType = eventCat.RestoredType,
                LogToHistory = eventCat.LogToHistory,
                OutputToApi = eventCat.OutputToApi,
                CustomText = eventCat.CustomText,
                EmailOnEvent = eventCat.EmailOnEvent,
                PriorityAlarmOverlay = eventCat.PriorityAlarmOverlay,
                PersistentAlarm = eventCat.PersistentAlarm,        
                DeviceId = eventCat.DeviceId,
                TenantId = eventCat.TenantId
            }
            );
            bool? filterTrueFalse = false;
            bool allSelected = false;

            // Don't need to filter twice
            List<string> filteredItems = new List<string>();
            // FilterItems returns matching event codes as strings; both the query and the
            // unselected lookup below use that list, so filtering happens once.
            if (!(string.IsNullOrWhiteSpace(input.Filter)))
            {
                filteredItems = await FilterItems(input);

                // Now we can narrow it down to just the ones we need
                queryResult = queryResult.Where(e =>
                    (filteredItems.Contains(e.EventCode.ToString()))
                );
            }

            // The selection path and key array tell the inherited GetUnselected which property of
            // the stored selection to read; this method keys unselected items by row Id, unlike
            // the device queries below which key by EventCode.
            string selection = '"' + "$" + "root.Id" + '"';
            object[] selection2 = { "Id" };

            // Gets all unselected
            string unselected = await GetUnselected(selection, selection2, null, null, typeof(UserDefaultEventCat).ToString(), true, userId,
                    filterTrueFalse, allSelected, how.Event, filteredItems);

            // An empty string means the user has nothing unselected, so the query is returned
            // without further narrowing.
            if (!(string.IsNullOrEmpty(unselected)))
            {
                // SplitItems breaks the stored selection text on non-word characters, so
                // comparison is against plain id strings.
                var unselectedItems = SplitItems(unselected);
                queryResult = queryResult.Where(quer => !(
                (unselectedItems).Contains(quer.Id.ToString()))
                );
            }

            return (queryResult);
        }

        /// <summary>
        /// Reads the whole event category table into memory before projecting, so every filter
        /// after the first ToList runs in memory and ConvertResetList can be called inside the
        /// projection.
        /// </summary>
        private async Task<IQueryable<EventCatDto>> GetDeviceEventsQuery(GetDeviceEventsInput input)
        {
            bool? filterTrueFalse = false;
            bool allSelected = false;
            int userId = (int)AbpSession.UserId.Value;

            var matchedEventCodes = _eventCatAuditHelper.GetAllEventCodes();
            // Rows are restricted to known event codes and to the requested device; a DeviceId
            // with no rows yields an empty sequence, not an error.
            var allQueryResult = _eventCategoryRepository.GetAll()
            .ToList()
            .Select(x => new EventCatDto
            {
                Id = x.Id,
                EventCode = x.EventCode,
                EventText = String.IsNullOrEmpty(x.CustomText) ? $"E{x.EventCode}" : x.CustomText,
                DeviceType = ((int)x.EventCode / 500) * 500,
                AckRequired = x.AckRequired,
                RestoralRequired = x.RestoralRequired,
                FollowUpAckRequired = x.FollowUpAckRequired,
                AlarmMonitor = x.AlarmMonitor,
                ConfirmationTimer = x.ConfirmationTimer,
                Flashing = x.Flashing,
                Priority = x.Priority,
                Color = x.Color,
                Icon = x.Icon,
                ResetList = ConvertResetList(x.ResetList),
                Data = string.IsNullOrEmpty(x.ResetList) ? null : x.ResetList.Replace(",", ", "),
                RetainInStatus = x.RetainInStatus,
                PushNotification = x.PushNotification,
                RestoredType = x.RestoredType,
                LogToHistory = x.LogToHistory,
                OutputToApi = x.OutputToApi,
                CustomText = x.CustomText,
                EmailOnEvent = x.EmailOnEvent,
                PriorityAlarmOverlay = x.PriorityAlarmOverlay,
                PersistentAlarm = x.PersistentAlarm,
                DeviceId = x.DeviceId,
                TenantId = x.TenantId
            }
            ).Where(e => matchedEventCodes.Contains(e.EventCode)).Where(e => e.DeviceId == input.DeviceId)
            .AsQueryable();

            // Don't need to filter twice
            List<string> filteredItems = new List<string>();
            if (!(string.IsNullOrWhiteSpace(input.Filter)))
            {
                // In selected-only mode the filter helper is told to search only among selected
                // items.
                var filteredSelection = input.OnlySelected ? "Selected" : null;
                filteredItems = await FilterItemsFromAllItems(input, allQueryResult, filteredSelection);

                // Now we can narrow it down to just the ones we need
                allQueryResult = allQueryResult.Where(e =>
                    (filteredItems.Contains(e.EventCode.ToString()))
                );
            }

            // Selection entries for device events are keyed by EventCode, so both the selected and
            // unselected lookups compare against event code strings.
            string selection = '"' + "$" + "root.EventCode" + '"';
            string selection2 = "EventCode";

            IQueryable<EventCatDto> queryResult;

            // Gets all "selected" based on filtering (if needed)
            string selected = await GetSelected(selection, input, typeof(EventCategory).ToString(), typeof(UserDefaultEventCat).ToString(),
                filterTrueFalse, allSelected, how.Event, filteredItems);

            // Gets all unselected
            string unselected = await GetUnselected(selection, null, selection2, null, typeof(UserDefaultEventCat).ToString(), true, userId,
                    filterTrueFalse, allSelected, how.Event, filteredItems);

            bool OnlySelected = input.OnlySelected == null ? false : input.OnlySelected;
            if (OnlySelected)
            {
                // In selected-only mode only rows whose event code is in the selected set remain;
                // the result is materialized again so later enumerations do not repeat the split
                // and filter.
                var selectedItems = SplitItems(selected);
                allQueryResult = allQueryResult.Where(quer => (selectedItems).Contains(quer.EventCode.ToString())
                ).ToList().AsQueryable();

            }
            else
            {
                // Otherwise the unselected codes are excluded and everything else counts as
                // selected by default.
                var unselectedItems = SplitItems(unselected);
                allQueryResult = allQueryResult.Where(quer => !(
                (unselectedItems).Contains(quer.EventCode.ToString()))
                );

                // No need to add / update the record(s) if there are no changes
                if (unselected.Length > 0)
                {
                    // Update / Add item
                    await CreateOrUpdateUserDefaultEventCat(input, unselected);
                }
            }

            return allQueryResult;
        }

        /// <summary>
        /// Same selection flow as GetDeviceEventsQuery, but scoped by derived device type rather
        /// than by device id and without the event code restriction from the audit helper. Data is
        /// not filled here. The text filter is skipped only for a null or empty filter, whereas the
        /// other queries use IsNullOrWhiteSpace.
        /// </summary>
        private async Task<IQueryable<EventCatDto>> GetEventsQuery(GetAllWmsCommonsInput input, DeviceType deviceType)
        {
            int userId = (int)AbpSession.UserId.Value;
            bool? filterTrueFalse = false;
            bool allSelected = false;

            var allQueryResult = (await _eventCategoryRepository.GetAll()
            .ToListAsync()).Select(x => new EventCatDto
            {
                Id = x.Id,
                EventCode = x.EventCode,
                EventText = String.IsNullOrEmpty(x.CustomText) ? "E" + x.EventCode : x.CustomText,
                DeviceType = ((int)x.EventCode / 500) * 500,
                AckRequired = x.AckRequired,
                RestoralRequired = x.RestoralRequired,
                FollowUpAckRequired = x.FollowUpAckRequired,
                AlarmMonitor = x.AlarmMonitor,
                ConfirmationTimer = x.ConfirmationTimer,
                Flashing = x.Flashing,
                Priority = x.Priority,
                Color = x.Color,
                Icon = x.Icon,
                ResetList = ConvertResetList(x.ResetList),
                RetainInStatus = x.RetainInStatus,
                PushNotification = x.PushNotification,
                RestoredType = x.RestoredType,
                LogToHistory = x.LogToHistory,
                OutputToApi = x.OutputToApi,
                CustomText = x.CustomText,
                EmailOnEvent = x.EmailOnEvent,
                PriorityAlarmOverlay = x.PriorityAlarmOverlay,
                PersistentAlarm = x.PersistentAlarm,
                DeviceId = x.DeviceId,
                TenantId = x.TenantId
            }
            ).Where(e => ((DeviceType)(e.DeviceType) == deviceType)).AsQueryable();

            // Don't need to filter twice
            List<string> filteredItems = new List<string>();
            if (!(String.IsNullOrEmpty(input.Filter)))
            {
                string filteredSelection = null;
                filteredItems = await FilterItemsFromAllItems(input, allQueryResult, filteredSelection);

                // Now we can narrow it down to just the ones we need
                allQueryResult = allQueryResult.Where(e =>
                (filteredItems.Contains(e.EventCode.ToString()))
              );
            }

            string selection = '"' + "$" + "root.EventCode" + '"';
            string selection2 = "EventCode";

            // Gets all "selected" based on filtering (if needed)
            string selected = await GetSelected(selection, input, typeof(EventCategory).ToString(), typeof(UserDefaultEventCat).ToString(),
                filterTrueFalse, allSelected, how.Event, filteredItems);

            // Gets all unselected
            string unselected = await GetUnselected(selection, null, selection2, null, typeof(UserDefaultEventCat).ToString(), true, userId,
                    filterTrueFalse, allSelected, how.Event, filteredItems);

            bool OnlySelected = input.OnlySelected == null ? false : input.OnlySelected;
            if (OnlySelected)
            {
                allQueryResult = allQueryResult.Where(quer => (selected).Contains(quer.EventCode.ToString())
                ).AsQueryable();
            }
            else
            {
                allQueryResult = allQueryResult.Where(quer => !(
                (unselected).Contains(quer.EventCode.ToString()))
                ).AsQueryable();

                // No need to add / update the record(s) if there are no changes
                if (unselected.Length > 0)
                {
                    // Update / Add item
                    await CreateOrUpdateUserDefaultEventCat(input, unselected);
                }
            }

            return allQueryResult;
        }
        /// <summary>
        /// Parses a comma-separated reset list into event codes, skipping entries that do not parse
        /// and entries equal to zero: "3,abc,0,7" gives codes 3 and 7. A null or empty string gives
        /// an empty list, not null.
        /// </summary>
        IList<EventCode> ConvertResetList(string resetList)
        {
            if (string.IsNullOrEmpty(resetList))
            {
                return new List<EventCode>();
            }
            string[] stringArray = resetList.Split(',');
            List<EventCode> intArray = new List<EventCode>();
            foreach (var item in stringArray)
            {
                if (int.TryParse(item, out int result) && result != 0)
                {
                    intArray.Add((EventCode)result);
                }
            }
            return intArray;
        }

        /// <summary>
        /// Builds a display string of the device's selected events: a row with no custom text shows
        /// the localized "E" + code name, one with custom text shows that text, and the names are
        /// joined with ", ".
        /// </summary>
        public async Task<string> GetSelectedEventCatsForEdit(GetDeviceEventsInput input)
        {
            // Only DeviceId and OnlySelected are passed through, so the caller's filter and
            // sorting do not affect the result.
            var query = (await GetDeviceEventsQuery(new GetDeviceEventsInput { DeviceId = input.DeviceId, OnlySelected = true }));

            var res = query.ToList();
            List<string> selectedTypes = new List<string>();
            foreach (EventCatDto dto in query.ToList())
            {
                if (dto.CustomText.IsNullOrEmpty())
                {
                    selectedTypes.Add(L($"E{dto.EventCode}"));
                }
                else
                {
                    selectedTypes.Add(dto.CustomText);
                }
            }
            return string.Join(", ", selectedTypes);

        }

        /// <summary>
        /// Applies the same edit to every event currently selected for the device, one row at a
        /// time, each with its own change check, audit entry and possible copy.
        /// </summary>
        public async Task CreateOrUpdateFromSelectedEventCats(EditDeviceEventsInput input)
        {
            var query = (await GetDeviceEventsQuery(new GetDeviceEventsInput { DeviceId = input.DeviceId, OnlySelected = true }));

            // The ids are kept in the inherited _selectedList field before the loop runs.
            _selectedList = query.Select(x => x.Id).ToList();

            // Each event is saved individually even the the editable fields are the same
            foreach (int id in _selectedList)
            {
                await CreateOrUpdateEventCat(input, id);
            }
        }
        /// <summary>
        /// Inserts a new event category row for the device from a prepared entity and returns the
        /// generated id.
        /// </summary>
        private async Task<int> AddCustomEventCat(int deviceId, EditDeviceEventsInput input, EventCategory eventCat)
        {
            var device = (await _deviceRepository.GetAsync(deviceId));
            // The audit entry is started and the change log written before any field is
            // overwritten, so the log compares the input against the values the entity started
            // with.
            _eventCatAuditHelper.InitEventCatAudit(device, eventCat.EventCode, (int)AbpSession.UserId.Value,
                GetEventcatDescription(device, eventCat.EventCode), DbActionType.Added);

            _eventCatAuditHelper.AddEventCatChangesLog(input, eventCat);

            // New entries are added to current tenant and device
            eventCat.TenantId = AbpSession.TenantId;
            eventCat.DeviceId = deviceId;

            // Null input fields leave the entity's existing values in place, so a copy keeps the
            // source row's setting for anything the edit does not supply.
            if (input.Priority != null)
            {
                eventCat.Priority = (int)input.Priority;
            }
            if (input.AlarmMonitor != null)
            {
                eventCat.AlarmMonitor = (bool)input.AlarmMonitor;
            }
            if (input.OutputToApi != null)
            {
                eventCat.OutputToApi = (bool)input.OutputToApi;
            }
            if (input.EmailOnEvent != null)
            {
                eventCat.EmailOnEvent = (bool)input.EmailOnEvent;
            }
            if (input.PriorityAlarmOverlay != null)
            {
                eventCat.PriorityAlarmOverlay = (bool)input.PriorityAlarmOverlay;
            }
            if (input.PersistentAlarm != null)
            {
                eventCat.PersistentAlarm = (bool)input.PersistentAlarm;
            }

            // CustomText is assigned unconditionally, so a null CustomText in the input clears the
            // text rather than keeping it.
            eventCat.CustomText = input.CustomText;
            // Resetting Id to zero makes the repository insert a new row and generate its key
            // instead of targeting an existing one.
            eventCat.Id = 0; // Create new
            return await _eventCategoryRepository.InsertAndGetIdAsync(eventCat);
        }
        /// <summary>
        /// Splits on runs of non-word characters and drops empty pieces, so text such as "12, 15"
        /// gives "12" and "15" and surrounding punctuation is ignored.
        /// </summary>
        private static List<string> SplitItems(string items)
        {
            return Regex.Split(items, @"\W+").Where(s => s.Length > 0).ToList();
        }
        /// <summary>
        /// Falls back to the bare event code when the device is null, so the audit description
        /// never dereferences a missing device.
        /// </summary>
        private string GetEventcatDescription(Device device, EventCode eventCode)
        {
            if (device == null)
            {
                return $"{eventCode}";
            }
            return $"{device.Name} {device.Type} {eventCode}";
        }
        /// <summary>
        /// Returns true when any editable field differs. The input fields are nullable, so a null
        /// field compared with a stored value is unequal: Priority null against a stored 3 counts
        /// as a change. A null entity or input returns false, which makes the caller skip the edit.
        /// </summary>
        private bool IsConfigChanged(EventCategory eventCat, EditDeviceEventsInput input)
        {
            if (eventCat != null && input != null)
            {
                // Check if any settings have changed
                if (input.Priority == eventCat.Priority &&
                    input.AlarmMonitor == eventCat.AlarmMonitor &&
                    input.OutputToApi == eventCat.OutputToApi &&
                    input.EmailOnEvent == eventCat.EmailOnEvent &&
                    input.PriorityAlarmOverlay == eventCat.PriorityAlarmOverlay &&
                    input.PersistentAlarm == eventCat.PersistentAlarm &&
                    input.CustomText == eventCat.CustomText)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        [HttpPost]

        public async Task<EventCatDto> GetDeviceEventForEdit(GetDeviceEventForEditInput input)
        {
            var query = await GetDeviceEventsQuery(new GetDeviceEventsInput { DeviceId = input.DeviceId });
            if (query.Count() > 0)
            {
                return query.FirstOrDefault(x => x.EventCode == input.EventCode);
            }
            else
            {
                throw new UserFriendlyException((int)ErrorId.RecordNotFound, $"Record {input.DeviceId}:{input.EventCode} does not exist");
            }
        }
        /// <summary>
        /// Updates an existing record, or copies it to a new record when it belongs to another device <br />
        /// Inserting a new eventCat record is only supported via AddCustomEventCat
        /// </summary>
        private async Task<int> CreateOrUpdateEventCatHelper(EditDeviceEventsInput input, int eventCatId)
        {
            // Only rows that exist and whose settings differ are touched; otherwise the id passed
            // in is returned unchanged.
            var deviceId = input.DeviceId;
            var category = await _eventCategoryRepository.GetAll().FirstOrDefaultAsync(e => e.Id == eventCatId);
            if (category != null && IsConfigChanged(category, input))
            {
                // A row owned by this device is updated in place; a row owned by any other device
                // is left as it is, and the device gets its own copy instead.
                if (category.DeviceId == deviceId)
                {
                    // We need to update
                    var device = (await _deviceRepository.GetAsync(deviceId));

                    _eventCatAuditHelper.InitEventCatAudit(device, category.EventCode, (int)AbpSession.UserId.Value,
                        GetEventcatDescription(device, category.EventCode), DbActionType.Modified);

                    _eventCatAuditHelper.AddEventCatChangesLog(input, category);
                    // As in AddCustomEventCat, null input fields keep the stored values, while
                    // CustomText is always replaced.
                    if (input.Priority != null)
                    {
                        category.Priority = (int)input.Priority;
                    }
                    if (input.AlarmMonitor != null)
                    {
                        category.AlarmMonitor = (bool)input.AlarmMonitor;
                    }
                    if (input.OutputToApi != null)
                    {
                        category.OutputToApi = (bool)input.OutputToApi;
                    }
                    if (input.EmailOnEvent != null)
                    {
                        category.EmailOnEvent = (bool)input.EmailOnEvent;
                    }
                    if (input.PriorityAlarmOverlay != null)
                    {
                        category.PriorityAlarmOverlay = (bool)input.PriorityAlarmOverlay;
                    }
                    if (input.PersistentAlarm != null)
                    {
                        category.PersistentAlarm = (bool)input.PersistentAlarm;
                    }

                    category.CustomText = input.CustomText;
                    // First remove all mappings for event (this device only)
                    await _customMapRepository.DeleteAsync(m => (int)m.MapType == (int)MapType.EventCatText
                        && m.PrimaryId == (int)AbpSession.UserId && m.ItemId == category.Id && m.TenantId == AbpSession.TenantId);
                    
                    // Saves now so that the update and the mapping deletion are stored together
                    // before the audit log is sent.
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
                else
                {
                    // Copy to a new entry
                    var updatedCategory = new EventCategory
                    {
                        Priority = category.Priority,
                        EventCode = category.EventCode,
                        CustomText = category.CustomText,
                        Icon = category.Icon,
                        AlarmMonitor = category.AlarmMonitor,
                        RespondeRequired = category.RespondeRequired,
                        AckRequired = category.AckRequired,
                        RestoralRequired = category.RestoralRequired,
                        FollowUpAckRequired = category.FollowUpAckRequired,
                        RetainInStatus = category.RetainInStatus,
                        PushNotification = category.PushNotification,
                        RestoredType = category.RestoredType,
                        LogToHistory = category.LogToHistory,
                        OutputToApi = category.OutputToApi,
                        EmailOnEvent = category.EmailOnEvent,
                        PriorityAlarmOverlay = category.PriorityAlarmOverlay,
                        PersistentAlarm = category.PersistentAlarm,
                        Color = category.Color,
                        Flashing = category.Flashing,
                        ResetList = category.ResetList
                    };

                    // The id of the new row replaces the one passed in, so the caller receives the
                    // id of the row that now holds the settings.
                    eventCatId = await AddCustomEventCat(deviceId, input, updatedCategory);
                }

                // The audit log is sent only when a change was made, once for either branch.
                await _eventCatAuditHelper.SendAuditLog();
            }
            // When no change, we do not change anything
            return eventCatId;
        }

        public async Task<int> CreateOrUpdateEventCat(EditDeviceEventsInput input, int eventCatId)
        {
            return await CreateOrUpdateEventCatHelper(input, eventCatId);
        }

        /// <summary>
        /// Counts the device-scoped event rows; when filterParam is not a GetDeviceEventsInput the
        /// device id defaults to zero.
        /// </summary>
        protected override async Task<int> GetAllQueryCount<T>(T filterParam)
        {
            var q = (await GetDeviceEventsQuery(new GetDeviceEventsInput { DeviceId = (filterParam as GetDeviceEventsInput)?.DeviceId ?? 0 }));
            return await q.CountAsync();
        }
        /// <summary>
        /// Returns the ids of the device's events after filtering and selection, sorted by
        /// Input.Sorting or by Id, and capped at the first 5000 rows.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            var input = filterParam as GetDeviceEventsInput;
            var q = (await GetDeviceEventsQuery(input))
               .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "Id asc" : input.Sorting);
            var paginated = new PagedResultRequestDto() { MaxResultCount = 5000, SkipCount = 0 };
            return (await q.PageBy(paginated).ToListAsync()).Select(x => x.Id).ToList();
        }
        /// <summary>
        /// Copies one source row's editable settings to the same event code on each device returned
        /// by the device control query, and returns the number of devices processed.
        /// </summary>
        public async Task<int> BulkCopyEventCat(GetWmsDevicesInput input, int eventCatId)
        {
            int updatedRecordCount = 0;
            var devList = await (await _deviceAppService.GetDeviceForControlQuery(input)).ToListAsync();
            // When no devices match, the source id is never checked and zero is returned.
            if (devList.Count() > 0)
            {
                EventCategory sourceCategory = await _eventCategoryRepository.FirstOrDefaultAsync(e => e.Id == eventCatId);
                if (sourceCategory == null)
                {
                    throw new UserFriendlyException((int)ErrorId.CopyEventCategory, "Failed to update event category (invalid source)");
                }
                foreach (var item in devList)
                {
                    // With OnlySelected set, devices not marked Selected are skipped; otherwise
                    // every listed device is processed.
                    if (!input.OnlySelected || item.Selected) // Only include selected records if selected on
                    {
                        // Single throws unless exactly one device has this DeviceUid.
                        int devId = _deviceRepository.Single(x => x.DeviceUid == item.DeviceUid).Id;

                        // Each device's own row for the event code is looked up, so the helper
                        // below updates that device's row in place when it owns it, or copies it
                        // when the row belongs to another device.
                        var deviceEventCategoryRecord = await GetDeviceEventForEdit(new GetDeviceEventForEditInput
                        {
                            DeviceId = devId,
                            EventCode = sourceCategory.EventCode
                        });

                        try
                        {
                            var updateEvent = new EditDeviceEventsInput
                            {
                                DeviceId = devId,
                                CustomText = sourceCategory.CustomText,
                                Priority = sourceCategory.Priority,
                                AlarmMonitor = sourceCategory.AlarmMonitor,
                                OutputToApi = sourceCategory.OutputToApi,
                                EmailOnEvent = sourceCategory.EmailOnEvent,
                                PriorityAlarmOverlay = sourceCategory.PriorityAlarmOverlay,
                                PersistentAlarm = sourceCategory.PersistentAlarm
                            };
                            // Each device goes through the same change check as a single edit, so
                            // a device whose settings already match gets no write and no audit
                            // entry.
                            var result = await CreateOrUpdateEventCatHelper(updateEvent, deviceEventCategoryRecord.Id); // There could be multiple devices with the same event

                            // The helper returns the id it was given even when nothing changed, so
                            // unchanged devices are counted as well.
                            if (result != 0)
                            {
                                updatedRecordCount++;
                            }
                        }
                        catch
                        {
                            // Any failure inside the update, including a device with no row for
                            // this code, is rethrown as a user-facing error naming the device id
                            // from the list.
                            throw new UserFriendlyException((int)ErrorId.CopyEventCategory, $"Failed to update event category (device id {item.Id})");
                        }

                    }
                }
            }

            return updatedRecordCount;
        }

        /// <summary>
        /// InitRegionFilterAndSelection must run first because it fills the inherited region and
        /// user fields passed to the device query below.
        /// </summary>
        private async Task<IQueryable<DeviceDto>> GetDevicesQuery(GetDevicesByEventInput input)
        {
            await InitRegionFilterAndSelection(input.RegionIdFilter);
            // Device types are matched from the text filter and the type filter before the device
            // query is built.
            List<DeviceType> types = GetMatchedDeviceTypes(
                new GetDevicesInput
                {
                    Filter = input.Filter,
                    DeviceTypeFilter = input.DeviceTypeFilter
                }
            );
            return await _deviceAppService.GetDevicesQuery(input, types, _deviceRepository, _deviceConfigRepository, _siteRepository,
                _customMapRepository, _listAppService, _fitleredRegionIds, _userId, false, false, true);
        }


        // PagedResultDto is from Abp.Application.Services.Dto
        public async Task<PagedResultDto<DeviceDto>> GetDevicesByEvent(GetDevicesByEventInput input)
        {
            List<DeviceType> types = await GetDeviceTypesByEvent(input);
            var query = GetDevicesQuery(input).Result.Where(e => types.Contains(e.Type));
            string sort = string.IsNullOrEmpty(input.Sorting) ? "Type asc" : input.Sorting;
            var pagedQuery = query
            .OrderBy(sort) // DynamicQueryableExtensions is from System.Linq.Dynamic.Core
            .PageBy(input);
            var count = query.Count();
            var pagedList = pagedQuery.ToList();

            return new PagedResultDto<DeviceDto>(
                count,
                pagedList
            );
        }
        /// <summary>
        /// Joins devices to event category rows on device id and, for each row with the requested
        /// event code, returns the device type minus 500. Duplicates are kept, so there is one
        /// entry per matching row.
        /// </summary>
        public async Task<List<DeviceType>> GetDeviceTypesByEvent(GetDevicesByEventInput input)
        {
            var deviceTypes = await (from dev in _deviceRepository.GetAll()
                                     join ec in _eventCategoryRepository.GetAll()
                                     on dev.Id equals ec.DeviceId
                                     where (int)ec.EventCode == (int)input.EventCode
                                     select (DeviceType)(dev.Type - 500)).ToListAsync();
            return deviceTypes;
        }
    }
}
