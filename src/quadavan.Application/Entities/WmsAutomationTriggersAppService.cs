/*
 * Serves an automation's triggers for listing, selection, editing and deletion, and records each
 * change in the automation audit log. Listing goes through the private GetAllQuery. It merges one
 * generated row per event code with the stored triggers, narrows them by the text in input.Filter
 * as a device uid, region name or operator name, and applies the select-all state held in
 * _allSelected and _selectedList. GetAll pages that result, and the generic GetAllQuery and
 * GetAllQueryCount overrides reuse it to gather ids for select-all. CreateOrEdit checks the repeat
 * settings, then calls Update or Create, and each of those runs ValidateInputData first. Create,
 * Update and Delete send their audit entries from handlers on the unit of work's Completed event,
 * and the batch delete runs after commit on its own DbContext, reading the _userId field the
 * public entry point set.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Runtime.Validation;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using NPOI.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using quadavan.Auditing;
using quadavan.Authorization.Users;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using quadavan.ServiceCore.Shared;
using static quadavan.Auditing.AutomationAuditHelper;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.Automations")]
    public partial class WmsAutomationTriggersAppService : quadavanCommonListAppServiceBase, IWmsAutomationTriggersAppService
    {
        private readonly IRepository<AutomationTrigger> _automationTriggerRepository;
        private readonly IRepository<Region> _regionRepository;
        private readonly IRepository<User, long> _userRepository;
        private AutomationAuditHelper _automationAuditHelper;
        private IWmsEventCatAppService _eventCatAppService;
        /// <summary>
        /// Supplies the supported time zones that TzNameFromId searches for a display name.
        /// </summary>
        private readonly IServiceResourceManager _serviceWmsPlusResourceManager;
        /// <summary>
        /// Stores the injected services in the fields that the list, validation and audit methods
        /// below read.
        /// </summary>
        public WmsAutomationTriggersAppService(IListAppService listAppService, 
            IWmsEventCatAppService eventCatAppService,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Device> deviceRepository,
            IRepository<Region> regionRepository,
            IRepository<User, long> userRepository,
            IServicePermissionManager servicePermissionManager,
            IServiceResourceManager serviceWmsPlusResourceManager,
            IRepository<AutomationTrigger> automationTriggerRepository,
            IRepository<CustomMap> customMapRepository,
            IRepository<EventCategory> eventCatRepository)
            : base(listAppService, customMapRepository)
        {
            _eventCatRepository = eventCatRepository;
            _deviceRepository = deviceRepository;
            _regionRepository = regionRepository;
            _userRepository = userRepository;
            _eventCatAppService = eventCatAppService;
            _servicePermissionManager = servicePermissionManager;
            _serviceWmsPlusResourceManager = serviceWmsPlusResourceManager;
            _automationTriggerRepository = automationTriggerRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _automationAuditHelper = new AutomationAuditHelper();
        }

        /// <summary>
        /// Get all event which can be used to trigger automation
        /// </summary>
        public async Task<PagedResultDto<AutomationEventDto>> GetAllDefaultEvents(GetAllWmsCommonsInput input)
        {
            // Runs the event query, then keeps the first entry per EventCode, so each code appears
            // once however many categories share it.
            var eventCatListDto = (await (await _eventCatAppService.GetAllEventsQueryAsync(input)).ToListAsync()).DistinctBy(e => e.EventCode).ToList();
            // Each entry gets a localized text whose key is "E" joined to its EventCode; sorting
            // uses this text, so the order depends on the current language.
            eventCatListDto.ForEach(e => e.EventText = L("E" + e.EventCode));
            var result = eventCatListDto.OrderBy(e => e.EventText).ToList().AsQueryable();
            // Paging happens in memory on the sorted list, and the count is taken from the whole
            // list, so it is the number of distinct codes, not the page size.
            var query = result.PageBy(input);
            var count = result.Count();
            var list = query.ToList();
            return new PagedResultDto<AutomationEventDto>(count, list);
        }
        /// <summary>
        /// Builds the merged, unpaged trigger list for one automation. It reads the selection
        /// fields, briefly changes input.Filter and resets input.EventCode, so the caller's input
        /// object is not left as it came in.
        /// </summary>
        private async Task<IQueryable<AutomationTriggerViewDto>> GetAllQuery(GetAutomationTrigger input)
        {
            // Must run before the loop below, which reads _allSelected and _selectedList.
            await InitRegionFilterAndSelection();
            var fitleredRegionIds = new List<int>();
            // Only a non-empty filter is matched against regions; with no filter the list stays
            // empty and the region branch further down is skipped.
            if (!input.Filter.IsNullOrEmpty())
                fitleredRegionIds = (await GetFilteredRegions(input)).Select(r => r.Id).ToList();
            var userId = (int)GetCurrentUser().Id;
            // This local is never reassigned in this method, so every row built with Selected =
            // allSelected is unselected; the field _allSelected is what drives the skipping rules.
            bool allSelected = false;

            List<AutomationTriggerViewDto> eventTriggers = new List<AutomationTriggerViewDto>();
            // One entry per distinct event code found across all event categories.
            var eventCodes = (from re in _eventCatRepository.GetAll() group re by re.EventCode into g select g.Key);
            List<EventCode> matchedEventCodes = new List<EventCode>();

            foreach (var eventCode in eventCodes.ToList())
            {
                // Three cases: a trigger type other than 0 or the Undefined value yields rows of
                // that type; otherwise, no specific event code yields event-trigger rows;
                // otherwise the selection rules decide which codes are kept.
                if (input.TriggerType != 0 && input.TriggerType != (TriggerType)EventCode.Undefined)
                    eventTriggers.Add(new AutomationTriggerViewDto
                    {
                        AutomationId = input.AutomationId ?? 0,
                        TriggerType = input.TriggerType,
                        EventCode = eventCode,
                        IsNewEntry = true,
                        IsEnabled = true,
                        IsDeleted = false,
                    });
                else if ((input.EventCode == 0) || input.EventCode == EventCode.Undefined)
                    eventTriggers.Add(new AutomationTriggerViewDto
                    {
                        AutomationId = input.AutomationId ?? 0,
                        TriggerType = TriggerType.EventTrigger,
                        EventCode = eventCode,
                        IsNewEntry = true,
                        IsEnabled = true,
                        IsDeleted = false,
                    });
                else
                {
                    // Without select-all, MarkUnassigned hides codes already in _selectedList;
                    // with select-all, unless ClearFilter is set, only codes in _selectedList
                    // survive. The same rules are applied again to stored rows further down.
                    if (!_allSelected)
                    {
                        if (input.MarkUnassigned && _selectedList.Contains((int)eventCode))
                        {
                            continue;
                        }
                    }
                    else if (!input.ClearFilter)
                    {
                        if (!_selectedList.Contains((int)eventCode))
                        {
                            continue;
                        }
                    }
                    matchedEventCodes.Add(eventCode);
                    eventTriggers.Add(new AutomationTriggerViewDto
                    {
                        Selected = allSelected,
                        AutomationId = input.AutomationId ?? 0,
                        TriggerType = TriggerType.EventTrigger,
                        EventCode = eventCode,
                        IsNewEntry = true,
                        IsEnabled = true,
                        IsDeleted = false
                    });
                }
            }
            // Writes back into the caller's input; a later call with the same object and no
            // trigger type takes the second branch for every code.
            input.EventCode = EventCode.Undefined;

            var result = eventTriggers.AsQueryable();
            // Stored triggers are merged only when a non-scheduled, specified trigger type is
            // requested; for scheduled or unspecified types only the generated rows remain.
            if (input.TriggerType != TriggerType.ScheduledTrigger && input.TriggerType != TriggerType.Unspecified)
            {
                // query stays deferred, while eventTriggerList is loaded now and also leaves out
                // triggers whose EventCode is 0. With a filter, both are first limited to triggers
                // whose DeviceUid equals the filter text.
                IQueryable<AutomationTrigger> query = _automationTriggerRepository.GetAll().Where(w => w.AutomationId == input.AutomationId && w.TriggerType != TriggerType.ScheduledTrigger && w.IsDeleted == false).WhereIf(!input.Filter.IsNullOrEmpty(), (w) => w.DeviceUid == input.Filter);
                List<AutomationTrigger> eventTriggerList = await _automationTriggerRepository.GetAll().Where(w => w.AutomationId == input.AutomationId && w.TriggerType != TriggerType.ScheduledTrigger && w.EventCode != 0 && w.IsDeleted == false).WhereIf(!input.Filter.IsNullOrEmpty(), (w) => w.DeviceUid == input.Filter).ToListAsync();
                // When the filter matched regions, both sets are kept only where DeviceUid is one
                // of those regions' uids.
                if (!fitleredRegionIds.IsNullOrEmpty())
                {
                    var filterStr = input.Filter;
                    // query is not run here, so its DeviceUid == input.Filter condition reads
                    // input.Filter when it is enumerated further down, after the value has been
                    // restored.
                    input.Filter = null;
                    var regionUids = fitleredRegionIds.Select(r => UidHelper.BuildDeviceUid(DeviceType.Region, 0, r)).ToList();
                    query = from tr in query where tr.DeviceUid != null && regionUids.Contains(tr.DeviceUid.ToString()) orderby tr.EventCode select tr;
                    var eventTriggerListTemp = (from tr in eventTriggerList where tr.DeviceUid != null && regionUids.Contains(tr.DeviceUid.ToString()) orderby tr.EventCode select tr).ToList();
                    eventTriggerList.Clear();
                    eventTriggerList.AddRange(eventTriggerListTemp);
                    input.Filter = filterStr;
                }
                else if(!input.Filter.IsNullOrEmpty())
                {
                    var filterStr = input.Filter;
                    input.Filter = null;
                    List<int> opIds = await (from o in _userRepository.GetAll() where o.Name != null && o.Name.Contains(filterStr) select (int)o.Id).ToListAsync();
                    List<string> opUids = opIds.Select(r => UidHelper.BuildDeviceUid(DeviceType.Operator, 0, r)).ToList();
                    query = from tr in query where tr.DeviceUid != null && opUids.Contains(tr.DeviceUid) orderby tr.EventCode select tr;
                    var eventTriggerListTemp = (from tr in eventTriggerList where tr.DeviceUid != null && opUids.Contains(tr.DeviceUid) orderby tr.EventCode select tr).ToList();
                    eventTriggerList.Clear();
                    eventTriggerList.AddRange(eventTriggerListTemp);
                    input.Filter = filterStr;
                }
                var scheduleTriggers = from tr in query orderby tr.TriggerType select tr;

                // Projects stored triggers; Selected comes from the stored IsSelected flag and
                // IsNewEntry is false, unlike the generated rows.
                var triggerResults = from v in scheduleTriggers
                                     select new AutomationTriggerViewDto
                                     {
                                         Selected = v.IsSelected,
                                         Id = v.Id,
                                         AutomationId = v.AutomationId,
                                         DayOfWeek = v.DayOfWeek,
                                         DeviceUid = v.DeviceUid,
                                         EventCode = v.EventCode,
                                         IsNewEntry = false,
                                         RepeatType = v.RepeatType,
                                         RepeatSpecificData = v.RepeatSpecificData,
                                         TriggerTime = v.TriggerTime,
                                         TriggerType = v.TriggerType,
                                         LocationTz = v.LocationTz,
                                         SpecificDaysOfMonth = v.SpecificDaysOfMonth,
                                         SpecificDaysOfWeek = v.SpecificDaysOfWeek,
                                         WeekNumber = v.WeekNumber,
                                         Year = v.Year,
                                         Month = v.Month,
                                         IsEnabled = v.IsEnabled
                                     };
                List<AutomationTrigger> filteredEventTriggerList;
                // When the filter was applied in the database the loaded list is used as is;
                // otherwise it is narrowed to the requested automation.
                if (input.FilterDoneInDb)
                {
                    filteredEventTriggerList = eventTriggerList;
                }
                else
                {
                    filteredEventTriggerList = eventTriggerList.Where(w => w.AutomationId == input.AutomationId).ToList();
                }

                // Enumerating triggerResults runs the deferred query. Each stored row that passes
                // the selection rules removes every loaded trigger with the same code, so that
                // code is not added again from eventTriggerList. Example: stored rows with codes 5
                // and 7 leave only loaded triggers with other codes.
                foreach (var fe in triggerResults)
                {
                    if (!_allSelected)
                    {
                        if (input.MarkUnassigned && _selectedList.Contains((int)fe.EventCode))
                        {
                            continue;
                        }
                    }
                    else if (!input.ClearFilter)
                    {
                        if (!_selectedList.Contains((int)fe.EventCode))
                        {
                            continue;
                        }
                    }
                    filteredEventTriggerList.RemoveAll(w => w.EventCode == fe.EventCode);
                    matchedEventCodes.Add(fe.EventCode);
                }
                // Stored rows are placed ahead of the generated ones; Union drops duplicates
                // according to the DTO's equality.
                result = triggerResults.AsEnumerable().Union(result).AsQueryable();
                if (input.TriggerType != TriggerType.ScheduledTrigger)
                {
                    // Keeps the remaining loaded triggers whose DeviceUid equals input.Filter;
                    // with no filter, these are the triggers whose DeviceUid is null, which
                    // Describe reports as Any.
                    var deviceTriggersQuery = from tr in filteredEventTriggerList where tr.DeviceUid == input.Filter orderby tr.EventCode select tr;
                    var eventTriggerListTemp = (from tr in deviceTriggersQuery orderby tr.EventCode select tr).ToList();
                    eventTriggerList.Clear();
                    eventTriggerList.AddRange(eventTriggerListTemp);
                    var eventTriggerResults = from v in eventTriggerList
                                              select new AutomationTriggerViewDto
                                              {
                                                  Selected = allSelected,
                                                  Id = v.Id,
                                                  AutomationId = v.AutomationId,
                                                  DayOfWeek = v.DayOfWeek,
                                                  DeviceUid = v.DeviceUid,
                                                  EventCode = v.EventCode,
                                                  IsNewEntry = false,
                                                  RepeatType = v.RepeatType,
                                                  RepeatSpecificData = v.RepeatSpecificData,
                                                  TriggerTime = v.TriggerTime,
                                                  TriggerType = TriggerType.EventTrigger,
                                                  LocationTz = v.LocationTz,
                                                  SpecificDaysOfMonth = v.SpecificDaysOfMonth,
                                                  SpecificDaysOfWeek = v.SpecificDaysOfWeek,
                                                  WeekNumber = v.WeekNumber,
                                                  Year = v.Year,
                                                  Month = v.Month,
                                                  IsEnabled = v.IsEnabled

                                              };
                    // The merged result is ordered by descending event code; GetAll then applies
                    // its own sort.
                    result = result.Union(eventTriggerResults.AsQueryable()).OrderByDescending(w => w.EventCode);
                }
            }

            // Ids of regions whose name contains the filter text; empty when there is no filter.
            var regionFilter = input.Filter.IsNullOrEmpty() ? new List<int>() : (from r in _regionRepository.GetAll() where r.Name.Contains(input.Filter) select r.Id).ToList();
            // Final narrowing: with a filter, only rows whose DeviceUid equals it pass, and when
            // regions matched, only rows whose uid carries one of their ids as device number.
            // Generated rows get no DeviceUid here, so any filter removes them.
            return result.WhereIf(!input.Filter.IsNullOrEmpty(), (w) => w.DeviceUid == input.Filter).WhereIf(!regionFilter.IsNullOrEmpty(), w => regionFilter.Contains(UidHelper.GetDeviceNumber(w.DeviceUid)));
        }

        /// <summary>
        /// Get user triggers according to filters
        /// </summary>
        public async Task<PagedResultDto<AutomationTriggerViewDto>> GetAll(GetAutomationTrigger input)
        {
            var result = await GetAllQuery(input);
            // Sorting is a Dynamic LINQ string that defaults to TriggerType ascending; the count
            // comes from the unpaged result, so it is the total across all pages.
            var query = result.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "TriggerType asc" : input.Sorting).PageBy(input);
            var count = result.Count();
            var list = query.ToList();
            return new PagedResultDto<AutomationTriggerViewDto>(count, list);
        }
        protected override async Task PrepareAllSelectedList(DeviceType devType)
        {
            // Keeps at most 5000 selected ids from the trigger repository's selection.
            _selectedList = await GetSelectedItemsQuery(_automationTriggerRepository).Take(5000).ToListAsync();
        }

        /// <summary>
        /// Registers the background delete to start when the current unit of work completes, then
        /// prepares the selection. Because the handler runs only after commit, whatever the
        /// preparation stores in this unit of work is visible to the separate DbContext the
        /// background pass opens.
        /// </summary>
        public async Task DeleteSelectedItems()
        {
            // Must be set before the handler runs, because ProcessBatchDeleteBackgound reads
            // _userId to find this user's in-progress list.
            _userId = (int)GetCurrentUser().Id;
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                // StartNew with an async method returns a task that wraps the inner one; awaiting
                // it waits only for the start, so the delete continues on its own.
                await Task.Factory.StartNew(ProcessBatchDeleteBackgound);
            };
            await PrepareSelectedList(DeviceType.AutomationTrigger);
        }

        public async Task<int> SelectAll(GetAutomationTrigger input)
        {
            // Filtering counts as done in the database whenever Filter has non-whitespace text;
            // GetAllQuery then uses its loaded trigger list without narrowing it again by
            // automation.
            var filterDoneInDb = string.IsNullOrWhiteSpace(input.Filter) ? false : true;
            return await UpdateSelectAll(input, filterDoneInDb);
        }
        protected override async Task<int> GetAllQueryCount<T>(T param)
        {
            // Counts the ids returned by the capped query below, so the result never exceeds 5000.
            var result = await GetAllQuery<T>(param);
            return result.Count();
        }


        /// <summary>
        /// Returns the ids of at most the first 5000 rows in the requested sort order; generated
        /// rows get no Id assigned in GetAllQuery.
        /// </summary>
        protected override async Task<IList<int>> GetAllQuery<T>(T filterParam)
        {
            GetAutomationTrigger input = filterParam as GetAutomationTrigger;
            var result = await GetAllQuery(input);
            var pageInput = new PagedResultRequestDto { MaxResultCount = 5000, SkipCount = 0 };
            var list = result.OrderBy(string.IsNullOrEmpty(input.Sorting) ? "TriggerType asc" : input.Sorting).PageBy(pageInput).ToList();
            return list.Select(x => x.Id).ToList();
        }
        /// <summary>
        /// Deletes each trigger listed in this user's in-progress map through its own DbContext and
        /// sends a deleted audit entry for each one found.
        /// </summary>
        private async Task ProcessBatchDeleteBackgound()
        {
            using (var scope = quadavanServiceDbContext.CreateDbContext())
            {
                // Ids come from map rows of type InprogressPanelList whose PrimaryId is _userId.
                List<int> ids = await scope.CustomMaps.Where(x => x.MapType == MappingType.InprogressPanelList && x.PrimaryId == _userId).Select(s => s.ItemId).ToListAsync();
                List<int> mapList = new List<int>();
                foreach (var id in ids)
                {
                    AutomationTrigger trigger = await scope.AutomationTriggers.FirstOrDefaultAsync(x => x.Id == id);
                    if (trigger != null)
                    {
                        scope.AutomationTriggers.Remove(trigger);
                        var audit = new AutomationAuditHelper();
                        // The copy, the parent name and the description are taken before the
                        // removal is saved, with lookups done through the same context.
                        audit.InitAutomationAudit(null, trigger.Copy(), _userId, await GetParentName(trigger.AutomationId, scope), DbActionType.Deleted, await Describe(trigger, scope));
                        await audit.SendAuditLog();
                    }

                    // The id is queued for clearing whether or not a trigger still existed, so
                    // missing triggers are cleared from the map as well.
                    mapList.Add(id);
                    // Every 10 ids, the matching map entries are cleared and the pending removals
                    // saved. Example: with 23 ids, saves happen after the 10th and the 20th, and
                    // the last 3 are handled by the statements after the loop.
                    if (mapList.Count == 10)
                    {
                        await ClearInProgessList(scope, mapList);
                        mapList.Clear();

                        await scope.SaveChangesAsync();
                    }
                }
                // Removes this user's map rows left after the batches, including a tail shorter
                // than 10, then saves the remaining trigger removals.
                await scope.Database.ExecuteSqlInterpolatedAsync($"delete from UmsCustomMap where PrimaryId = {_userId} and MapType = {(int)MappingType.InprogressPanelList}");
                await scope.SaveChangesAsync();
            }
        }
        public async Task<CreateOrEditAutomationTriggerDto> GetTriggerForEdit(EntityDto input)
        {
            var trigger = await _automationTriggerRepository.FirstOrDefaultAsync(input.Id);
            return ObjectMapper.Map<CreateOrEditAutomationTriggerDto>(trigger);
        }
        /// <summary>
        /// Collects every problem before throwing, so one AbpValidationException reports all of
        /// them together.
        /// </summary>
        private async Task ValidateInputData(CreateOrEditAutomationTriggerDto input)
        {
            List<ValidationResult> validationErrors = new List<ValidationResult>();
            // The automation id is looked up in the device repository, so it must name an existing
            // device row.
            if (await _deviceRepository.FirstOrDefaultAsync(input.AutomationId) == null)
            {
                validationErrors.Add(new ValidationResult("Invalid automation id supplied", new[] { "automationId" }));
            }

            if (AutomationTrigger.IsEventTrigger(input.TriggerType))
            {
                // For event triggers, the uid's device type decides which table must contain it.
                var deviceType = UidHelper.GetDeviceType(input.DeviceUid);
                switch (deviceType)
                {
                    case DeviceType.Operator:
                        {
                            var operatorId = UidHelper.GetDeviceNumber(input.DeviceUid);
                            // An operator number of 0 skips the lookup, so such a uid is accepted
                            // without a matching user.
                            if (operatorId != 0 && await _userRepository.FirstOrDefaultAsync(e => e.Id == operatorId) == null)
                            {
                                validationErrors.Add(new ValidationResult("Invalid operator uid supplied", new[] { "operatorId" }));
                            }
                            break;
                        }
                    case DeviceType.Region:
                        {
                            var regionId = UidHelper.GetDeviceNumber(input.DeviceUid);
                            // A region number of 0 likewise skips the lookup.
                            if (regionId != 0 && await _regionRepository.FirstOrDefaultAsync(e => e.Id == regionId) == null)
                            {
                                validationErrors.Add(new ValidationResult("Invalid region uid supplied", new[] { "regionId" }));
                            }
                            break;
                        }
                    default:
                        {
                            // Any other device type must match an existing device by its full uid.
                            if (await _deviceRepository.FirstOrDefaultAsync(e => e.DeviceUid == input.DeviceUid) == null)
                            {
                                validationErrors.Add(new ValidationResult("Invalid device uid supplied", new[] { "deviceId" }));
                            }
                            break;
                        }
                }
            }
            else if (input.TriggerType == TriggerType.ScheduledTrigger)
            {
                // Relative monthly and yearly schedules need DayOfWeek to be a defined
                // System.DayOfWeek member; other repeat types do not check it.
                if (input.RepeatType == RepeatType.MonthlyRelative || input.RepeatType == RepeatType.YearlyRelative)
                {
                    if (!Enum.IsDefined(typeof(System.DayOfWeek), input.DayOfWeek))
                    {
                        validationErrors.Add(new ValidationResult("Invalid dayOfWeek value supplied"));
                    }
                }
            }

            if (validationErrors.Count > 0)
            {
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", validationErrors);
            }
        }
        /// <summary>
        /// Rejects schedules with no days chosen, then updates when Id is positive and creates
        /// otherwise. Returns input.Id, which Create fills with the new key; if Update finds no
        /// trigger, nothing is written and the supplied id is still returned.
        /// </summary>
        public async Task<int> CreateOrEdit(CreateOrEditAutomationTriggerDto input)
        {
            _userId = (int)GetCurrentUser().Id;
            // A weekly repeat with SpecificDaysOfWeek of 0, or a monthly repeat with
            // SpecificDaysOfMonth of 0, is rejected before any lookup or write.
            if (input.RepeatType == RepeatType.Weekly && input.SpecificDaysOfWeek == 0)
            {
                var validationErrors = new List<ValidationResult>();
                validationErrors.Add(new ValidationResult("Trigger has no specific day of week set"));
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", validationErrors);
            }
            if(input.RepeatType == RepeatType.Monthly && input.SpecificDaysOfMonth == 0)
            {
                var validationErrors = new List<ValidationResult>();
                validationErrors.Add(new ValidationResult("Trigger has no specific day of month set"));
                throw new AbpValidationException("Method arguments are not valid! See ValidationErrors for details.", validationErrors);
            }

            if (input.Id > 0)
            {
                await Update(input);
            }
            else
            {
                await Create(input);
            }
            return input.Id;
        }
        private async Task<string> GetParentName(int id, quadavanDbContext db)
        {
            // Falls back to the text "Automation" when no device name is found for the id.
            return await GetDeviceName(id, db) ?? "Automation";
        }
        /// <summary>
        /// Builds the audit description; trigger types that are neither event nor scheduled get
        /// null.
        /// </summary>
        private async Task<string> Describe(AutomationTrigger tr, quadavanDbContext db)
        {
            string returnStr = null;
            if (AutomationTrigger.IsEventTrigger(tr.TriggerType))
            {
                // Event form: "Event type:" and the code, then ", Info:" and the device name, or
                // Any when DeviceUid is null.
                returnStr = ("Event type:".AsSpan()).ToString();
                returnStr += tr.EventCode.ToString();
                returnStr += ", Info:";
                if (tr.DeviceUid == null)
                {
                    returnStr += "Any";
                }
                else
                {
                    returnStr += await GetDeviceName(tr.DeviceUid, db);
                }

            }
            else if (tr.TriggerType == TriggerType.ScheduledTrigger)
            {
                // Scheduled form: "Event type:" and the repeat type, an Interval part only for
                // WeeklyBiWeekly, then the formatted local trigger time and the time zone name.
                returnStr = ("Event type:".AsSpan()).ToString();
                returnStr += tr.RepeatType.ToString();
                if (tr.RepeatType == RepeatType.WeeklyBiWeekly)
                {
                    returnStr += ", Interval:";
                    returnStr += tr.Interval.ToString();
                }
                returnStr += ", Info:";
                returnStr += tr.TriggerTime.ApplyDateTimeFormatLocalTime();
                returnStr += (" ".AsSpan()).ToString();
                returnStr += TzNameFromId(tr.LocationTz);
            }
            return returnStr;
        }
        [AbpAuthorize("Pages.Automations.Create")]
        protected virtual async Task Create(CreateOrEditAutomationTriggerDto input)
        {
            // Validation runs before mapping and insert, so invalid input throws without writing
            // anything.
            await ValidateInputData(input);
            var trigger = ObjectMapper.Map<AutomationTrigger>(input);
            int id = await _automationTriggerRepository.InsertAndGetIdAsync(trigger);
            // Copies the new key back into input so CreateOrEdit can return it.
            input.Id = id;
            // The audit is sent only after the unit of work completes, through a new DbContext, so
            // the parent name and description are read after the insert has been committed.
            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {

                using (var scope = quadavanServiceDbContext.CreateDbContext())
                {
                    var audit = new AutomationAuditHelper();
                    audit.InitAutomationAudit(null, trigger, _userId, await GetParentName(trigger.AutomationId, scope), DbActionType.Added, await Describe(trigger, scope));
                    await audit.SendAuditLog();
                }
            };
        }
        /// <summary>
        /// Turns a uid into a readable name for change logs: operators and regions by their device
        /// number through AuditHelper, any other type by the uid itself.
        /// </summary>
        private async Task<string> DeviceNameFromUid(string uid)
        {
            var deviceType = UidHelper.GetDeviceType(uid);
            switch (deviceType)
            {
                case DeviceType.Operator:
                    {
                        return AuditHelper.GetUserName(UidHelper.GetDeviceNumber(uid));
                    }
                case DeviceType.Region:
                    {
                        return AuditHelper.GetRegionName(UidHelper.GetDeviceNumber(uid));
                    }
            }
            return await GetDeviceName(uid);
        }
        /// <summary>
        /// Falls back to the numeric id as text when the id is not among the supported time zones.
        /// </summary>
        private string TzNameFromId(int id)
        {
            var info = _serviceWmsPlusResourceManager.GetSupportTimeZoneInfos().Where(e => e.Id == id).FirstOrDefault();
            if (info == null)
                return id.ToString();
            return info.DisplayName;
        }
        [AbpAuthorize("Pages.Automations.Edit")]
        protected virtual async Task Update(CreateOrEditAutomationTriggerDto input)
        {
            var trigger = await _automationTriggerRepository.FirstOrDefaultAsync(input.Id);
            // An unknown id leaves everything unchanged and raises no error; validation runs only
            // when the trigger exists.
            if (trigger != null)
            {
                await ValidateInputData(input);
                var audit = new AutomationAuditHelper();
                // The audit keeps a copy of the stored trigger taken before ObjectMapper
                // overwrites it, so old and new values can be compared. UserId.Value throws
                // InvalidOperationException when the session has no user id.
                audit.InitAutomationAudit(input, trigger.Copy(), (int)AbpSession.UserId.Value, await GetParentName(trigger.AutomationId, null), DbActionType.Modified, null);
                ObjectMapper.Map(input, trigger);
                await _automationTriggerRepository.UpdateAsync(trigger);
                // Change entries are built after the update, with delegates that turn uids and
                // time zone ids into names.
                await audit.AddDeviceChangesLog(trigger, new AutomationAuditHelper.DeviceNameFromUid(DeviceNameFromUid), new AutomationAuditHelper.TzNameFromId(TzNameFromId));
                // The audit is sent only after the unit of work completes successfully, so a
                // failed save sends nothing.
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    await audit.SendAuditLog();
                };
            }
        }
        [AbpAuthorize("Pages.Automations.Delete")]
        public async Task Delete(EntityDto input)
        {
            // Deleting an unknown id does nothing.
            var trigger = await _automationTriggerRepository.FirstOrDefaultAsync(input.Id);
            if (trigger != null)
            {
                _userId = (int)GetCurrentUser().Id;
                await _automationTriggerRepository.DeleteAsync(input.Id);
                // The entity loaded before deletion is what the deferred audit describes, so its
                // values are still available after the row is gone.
                _unitOfWorkManager.Current.Completed += async (sender, args) =>
                {
                    using (var scope = quadavanServiceDbContext.CreateDbContext())
                    {
                        var audit = new AutomationAuditHelper();
                        audit.InitAutomationAudit(null, trigger, _userId, await GetParentName(trigger.AutomationId, scope), DbActionType.Deleted, await Describe(trigger, scope));
                        await audit.SendAuditLog();
                    }
                };
            }
        }
    }
}
