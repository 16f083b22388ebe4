/*
 * Application service that reads stored history log records and returns them as paged view DTOs,
 * counts, size checks, an Excel file or cardholder event lists. BuildHistoryLogQuery is the shared
 * core: it turns a list of ActionParameter filters into one unexecuted IQueryable, and as a side
 * effect sets _filterByPreviousHistoryId and _outputLimit, which GetAll and GetHistoryLogsToExcel
 * read right after calling it. GetAll and GetPastCount run their queries inside a new
 * transactional unit of work with a 120-second timeout. ConvertRecord and ConvertQueryToList map
 * entities to the same DTO shape. The dashboard and cardholder methods query the repository
 * directly, without the shared filter builder.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Abp.Domain.Uow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using quadavan.Entities.HistoryLogs.Dtos;
using quadavan.Core.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// ABP grants access to callers holding any one of the listed permissions, not all of them.
    /// </summary>
    [AbpAuthorize("Pages.HistoryLogs",
        "Pages.Tenant.Dashboard",
        "Pages.CardHolders",
        "Pages.Controllers",
        "Pages.DeviceStatuses")]
    public class HistoryLogsAppService : quadavan.LordavoAppServiceBase, IHistoryLogsAppService
    {
        private readonly IRepository<HistoryLog> _historyLogRepository;
        private readonly IRepository<quadavan.Entities.Site> _siteRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IHistoryLogsExcelExporter _historyLogsExcelExporter;

        /// <summary>
        /// Set on every BuildHistoryLogQuery call, true when a PreviousHistoryId filter was
        /// supplied; GetAll reads it to choose ascending id order so rows newer than that id come
        /// back oldest first.
        /// </summary>
        private bool _filterByPreviousHistoryId;

        /// <summary>
        /// Row cap for the Excel export, taken from the OutputLimit filter or 1000 when absent;
        /// valid only after BuildHistoryLogQuery has run in the same request.
        /// </summary>
        private int _outputLimit;

        public HistoryLogsAppService(IRepository<HistoryLog> historyLogRepository,
            IRepository<Site> siteRepository,
            IServicePermissionManager servicePermissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            IHistoryLogsExcelExporter historyLogsExcelExporter
            )
        {
            _historyLogRepository = historyLogRepository;
            _siteRepository = siteRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _historyLogsExcelExporter = historyLogsExcelExporter;
            // This field is not declared in this class, so it is inherited; GetDashboardHistory
            // uses it to load the caller's region permissions.
            _servicePermissionManager = servicePermissionManager;
        }

        /// <summary>
        /// Parses each filter from the parameter list and composes one query; every filter that is
        /// absent (null) adds no condition, and the query is returned unexecuted so callers can
        /// order, page or count it. When OutputToApi is true only rows flagged for API output
        /// remain.
        /// </summary>
        private async Task<IQueryable<HistoryLog>> BuildHistoryLogQuery(IList<ActionParameter> filters, bool OutputToApi)
        {

            string textFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameter(filters, ActionParameterType.TextKeyword);

            int? siteIdFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.SiteId);
            int? operatorIdFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.OperatorId);
            int? userNumberFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.UserNumber);
            int? eventType1Filter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.EventType1);
            int? eventType2Filter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.EventType2);
            int? regionIdFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.RegionId);
            int? cardholderIdFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.CardholderId);
            int? deviceType = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.Selection);
            // A missing LogTimeFilterType parses to null, which compares unequal, so filtering
            // falls back to CreationTime unless DeviceTime is requested explicitly.
            bool deviceTimeFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.LogTimeFilterType) == (int)LogTimeFilterType.DeviceTime;
            int? controllerIdFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.ControllerId);
            int? previousHistoryId = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.PreviousHistoryId);
            _filterByPreviousHistoryId = previousHistoryId.HasValue;
            _outputLimit = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.OutputLimit) ?? 1000;

            var startTime = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterDateTime(filters, ActionParameterType.StartTime, !deviceTimeFilter);
            // Adding 999 ms makes the end second inclusive, e.g. an end of 10:00:00 matches rows
            // up to 10:00:00.999; a null end stays null through the lifted addition and leaves the
            // range open.
            var endTime = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterDateTime(filters, ActionParameterType.EndTime, !deviceTimeFilter) + TimeSpan.FromMilliseconds(999);

            string durationType = quadavan.ServiceCore.Shared.ControlHelper.ParseParameter(filters, ActionParameterType.DurationType);
            // Any duration type other than Custom discards the parsed start and end and uses a
            // window ending now in UTC, e.g. a DurationValue of 3 gives now minus three of that
            // unit; DurationValue defaults to 1, and filtering is forced onto CreationTime.
            if (durationType != null && durationType != DurationType.Custom.ToString())
            {
                deviceTimeFilter = false;
                endTime = DateTime.UtcNow;
                startTime = endTime -
                    quadavan.ServiceCore.Shared.ControlHelper.ConvertDurationToTimeSpan(quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(filters, ActionParameterType.DurationValue) ?? 1,
                        durationType);
            }

            // The region list is resolved before the query so the predicate below can use it with
            // Contains.
            var regionIdsFilter = await GetRegionIdsFilterAsync(regionIdFilter);
            var deviceTypesFilter = TcUtility.ConvertDeviceTypeFilter(deviceType);

            // Time filter: with device time, rows lacking DeviceTime are excluded; a null bound
            // leaves that side open. Event types match either code when both are given. With no
            // region filter or 0, rows with no region pass, as do all rows if the region list is
            // null, else rows in the list; with a positive region filter, rows in the list or with
            // RegionId 1 pass. The text filter matches substrings of EventDescription.
            return _historyLogRepository.GetAll()
                .Where(col => deviceTimeFilter
                                ? col.DeviceTime != null && (startTime == null || col.DeviceTime >= startTime) && (endTime == null || col.DeviceTime <= endTime)
                                : (startTime == null || col.CreationTime >= startTime) && (endTime == null || col.CreationTime <= endTime))
                .WhereIf(OutputToApi == true, col => col.OutputToApi == true)
                .WhereIf(siteIdFilter != null, col => col.SiteId == siteIdFilter.Value)
                .WhereIf(operatorIdFilter != null, col => col.OperatorId == (long?)operatorIdFilter.Value)
                .WhereIf(userNumberFilter != null, col => col.UserNumber == (int?)userNumberFilter.Value)
                .WhereIf(cardholderIdFilter != null, col => col.CardHolderId == (int?)cardholderIdFilter.Value)
                .WhereIf(controllerIdFilter != null, col => col.ControllerId == (int?)controllerIdFilter.Value)
                .WhereIf(previousHistoryId != null, col => (col.Id > previousHistoryId.Value))
                .WhereIf(deviceTypesFilter != null, col => deviceTypesFilter.Contains(col.DeviceType))
                .WhereIf(eventType1Filter != null && eventType2Filter == null, col => col.EventCode == eventType1Filter.Value)
                .WhereIf(eventType1Filter == null && eventType2Filter != null, col => col.EventCode == eventType2Filter.Value)
                .WhereIf(eventType1Filter != null && eventType2Filter != null, col => col.EventCode == eventType1Filter.Value || col.EventCode == eventType2Filter.Value)
                .WhereIf(regionIdFilter == null || regionIdFilter == 0, col => regionIdsFilter == null || col.RegionId == null || regionIdsFilter.Contains(col.RegionId.Value))
                .WhereIf(regionIdFilter > 0, col => (regionIdsFilter != null && regionIdsFilter.Contains(col.RegionId.Value)) || col.RegionId.Value == 1)
                .WhereIf(!string.IsNullOrWhiteSpace(textFilter), col => false || (col.EventDescription.Contains(textFilter)))
                ;
        }

        /// <summary>
        /// Filters, orders, caps at 1000 rows, then pages in memory; all of it runs inside one unit
        /// of work that is completed before returning.
        /// </summary>
        [HttpPost]
        public async Task<PagedResultDto<GetHistoryLogForViewDto>> GetAll(GetAllHistoryLogsInput input, bool historyLogPageMode)
        {
            // A negative skip is clamped to 0 so the in-memory Skip below starts at the first row.
            if (input.SkipCount < 0)
            {
                input.SkipCount = 0;
            }

            // RequiresNew runs this read in its own transaction, separate from any ambient one,
            // with a 120-second limit.
            var options = new UnitOfWorkOptions
            {
                IsTransactional = true,
                Scope = System.Transactions.TransactionScopeOption.RequiresNew,
                Timeout = TimeSpan.FromSeconds(120)
            };
            using var uow = _unitOfWorkManager.Begin(options);

            var filteredRecord = await BuildHistoryLogQuery(input.Filters, input.OutputToApi);

            // The Sorting string is parsed by Dynamic LINQ. Without it, page mode shows newest
            // first unless a previous id is given, in which case ascending id order is used.
            // Take(1000) bounds everything after it, so a SkipCount of 1000 or more returns an
            // empty page.
            var filteredQuery = filteredRecord
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? (historyLogPageMode && !_filterByPreviousHistoryId ? "id desc" : "id") : input.Sorting)
                .Take(1000);

            // The count runs over the capped query, so it never exceeds 1000.
            var totalCount = 1000;
            totalCount = await filteredQuery.CountAsync();

            // All capped rows are loaded before Skip and Take, e.g. SkipCount 50 with
            // MaxResultCount 25 returns rows 51 to 75 of at most 1000.
            var pagedAndFiltered = (await filteredQuery.ToListAsync()).Skip(input.SkipCount).Take(input.MaxResultCount);

            var outputs = ConvertRecord(pagedAndFiltered);

            await uow.CompleteAsync();
            // Page mode reports the capped total for pagers; otherwise the count of rows actually
            // returned.
            return new PagedResultDto<GetHistoryLogForViewDto>(
                historyLogPageMode ? totalCount : outputs.Count,
                outputs
            );
        }

        /// <summary>
        /// Maps entities to view DTOs; EventText is the EventCode enum name, or the number when the
        /// value has no name. CreationTime is marked UTC by the helper, then optionally converted
        /// to server local time.
        /// </summary>
        private List<GetHistoryLogForViewDto> ConvertRecord(IEnumerable<HistoryLog> pagedAndFiltered, bool convertLocalTime = false)
        {
            List<GetHistoryLogForViewDto> logs = new();
            foreach (var o in pagedAndFiltered)
            {
                var eventCode = (EventCode)o.EventCode;

                var log = new HistoryLogDto
                {
                    Id = o.Id,
                    DeviceType = o.DeviceType,
                    DeviceAddress = o.DeviceAddress,
                    DeviceName = o.DeviceName,
                    EventDescription = o.EventDescription,
                    EventCode = o.EventCode,
                    CreationTime = CommonHelper.ApplyUtcDateTimeKind(o.CreationTime).Value,
                    DeviceTime = o.DeviceTime,
                    EventText = eventCode.ToString(),
                    TypeText = o.DeviceType.ToString()
                };
                if (convertLocalTime)
                {
                    log.CreationTime = log.CreationTime.ToLocalTime();
                }
                logs.Add(new GetHistoryLogForViewDto { HistoryLog = log });
            }
            return logs;
        }

        /// <summary>
        /// Same mapping as ConvertRecord, but executes the query first; the dashboard passes no
        /// flag and keeps UTC, the Excel export asks for local time.
        /// </summary>
        private async Task<List<GetHistoryLogForViewDto>> ConvertQueryToList(IQueryable<HistoryLog> pagedAndFiltered, bool convertLocalTime = false)
        {
            var list = await pagedAndFiltered.ToListAsync();
            List<GetHistoryLogForViewDto> logs = new();
            list.ForEach(o =>
            {
                var eventCode = (EventCode)o.EventCode;

                var log = new HistoryLogDto
                {
                    Id = o.Id,
                    DeviceType = o.DeviceType,
                    DeviceAddress = o.DeviceAddress,
                    DeviceName = o.DeviceName,
                    EventDescription = o.EventDescription,
                    EventCode = o.EventCode,
                    CreationTime = CommonHelper.ApplyUtcDateTimeKind(o.CreationTime).Value,
                    DeviceTime = o.DeviceTime,
                    EventText = eventCode.ToString(),
                    TypeText = o.DeviceType.ToString()
                };
                if (convertLocalTime)
                {
                    log.CreationTime = log.CreationTime.ToLocalTime();
                }
                logs.Add(new GetHistoryLogForViewDto { HistoryLog = log });
            });
            return logs;
        }

        /// <summary>
        /// Counts from local midnight today up to now.
        /// </summary>
        public async Task<int> GetTodaysCount()
        {
            return await GetPastCount(DateTime.Today, DateTime.Now);
        }

        /// <summary>
        /// Rolling 24-hour window ending now, not a calendar day.
        /// </summary>
        public async Task<int> GetPastDayCount()
        {
            return await GetPastCount(DateTime.Now.AddDays(-1), DateTime.Now);
        }

        /// <summary>
        /// Covers all of yesterday: from its midnight to one tick before today's midnight, so no
        /// row is counted in both this and today's count.
        /// </summary>
        public async Task<int> GetYesterdaysCount()
        {
            var start = DateTime.Today.AddDays(-1);
            var end = DateTime.Today.AddTicks(-1);
            return await GetPastCount(start, end);
        }

        /// <summary>
        /// Builds only StartTime and EndTime parameters from the values via string interpolation
        /// and passes them through BuildHistoryLogQuery, so the same parsing and 999 ms end
        /// extension apply; with no LogTimeFilterType the count is by CreationTime.
        /// </summary>
        private async Task<int> GetPastCount(DateTime startTime, DateTime endTime)
        {
            List<ActionParameter> parameters = new()
            {
                new ActionParameter { ActionParameterType = ActionParameterType.StartTime, Value = $"{startTime}" },
                new ActionParameter { ActionParameterType = ActionParameterType.EndTime, Value = $"{endTime}" }
            };

            var options = new UnitOfWorkOptions
            {
                IsTransactional = true,
                Scope = System.Transactions.TransactionScopeOption.RequiresNew,
                Timeout = TimeSpan.FromSeconds(120)
            };
            using var uow = _unitOfWorkManager.Begin(options);

            // OutputToApi is false so rows are counted regardless of their API flag.
            var count = await (await BuildHistoryLogQuery(parameters, false)).CountAsync();

            await uow.CompleteAsync();

            return count;
        }

        /// <summary>
        /// Rolling seven-day window ending now.
        /// </summary>
        public async Task<int> GetPastWeekCount()
        {
            return await GetPastCount(DateTime.Now.AddDays(-7), DateTime.Now);
        }

        /// <summary>
        /// Takes at most 1001 rows so the database stops early; a count of 1001 means more than
        /// 1000 match, without counting the full result.
        /// </summary>
        public async Task<bool> IsMoreThanMaxPageSize(GetAllHistoryLogsInput input)
        {
            var query = (await BuildHistoryLogQuery(input.Filters, input.OutputToApi)).Take(1001);
            return query.Count() > 1000;
        }

        /// <summary>
        /// Same early-stop check as IsMoreThanMaxPageSize, at 10000 rows.
        /// </summary>
        public async Task<bool> IsMoreThanLongTimeRecordNumber(GetAllHistoryLogsInput input)
        {
            var query = (await BuildHistoryLogQuery(input.Filters, input.OutputToApi)).Take(10001);
            return query.Count() > 10000;
        }

        /// <summary>
        /// True when either bound is missing or the range spans at least a full day, e.g. 00:00 to
        /// 23:59 the same day gives false; unlike BuildHistoryLogQuery it ignores DurationType and
        /// adds no 999 ms.
        /// </summary>
        public bool IsMoreThanOneDay(GetAllHistoryLogsInput input)
        {
            var deviceTimeFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(input.Filters, ActionParameterType.LogTimeFilterType) == 1;
            var startTime = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterDateTime(input.Filters, ActionParameterType.StartTime, !deviceTimeFilter);
            var endTime = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterDateTime(input.Filters, ActionParameterType.EndTime, !deviceTimeFilter);

            bool outPut = true;
            if (startTime != null && endTime != null)
            {
                var diff = endTime.Value - startTime.Value;
                if (diff.TotalDays < 1)
                    outPut = false;
            }
            return outPut;
        }

        /// <summary>
        /// Users without full access see only rows in their permitted regions plus rows with no
        /// region; only rows with a DeviceTime are listed, and the text filter searches
        /// DisplayFormatResx.
        /// </summary>
        public async Task<PagedResultDto<GetHistoryLogForViewDto>> GetDashboardHistory(GetAllCommonsInput input)
        {

            var currentPermission = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var query = _historyLogRepository
               .GetAll().WhereIf(!currentPermission.FullAccess, col => (col.RegionId == null || (currentPermission.RegionIds).Contains(col.RegionId.Value)))
               .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), col => false || (col.DisplayFormatResx.Contains(input.Filter)))
               .Where(x => x.DeviceTime != null);

            // Defaults to newest first; PageBy applies the input's skip and max count in the
            // database.
            var pagedAndFiltered = query
                .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "id desc" : input.Sorting)
                .PageBy(input);

            // Counted on the unpaged query, so the total covers all matching rows.
            var totalCount = await query.CountAsync();
            var output = await ConvertQueryToList(pagedAndFiltered);

            return new PagedResultDto<GetHistoryLogForViewDto>(
                       totalCount,
                       output
                   );
        }

        public async Task<FileDto> GetHistoryLogsToExcel(GetAllHistoryLogsForExcelInput input)
        {
            var filteredRecord = await BuildHistoryLogQuery(input.Filters, false);
            // Parsed again because BuildHistoryLogQuery does not return its own flag; it picks the
            // column the export is sorted by.
            var deviceTimeFilter = quadavan.ServiceCore.Shared.ControlHelper.ParseParameterNumber(input.Filters, ActionParameterType.LogTimeFilterType) == (int)LogTimeFilterType.DeviceTime;
            // _outputLimit here was set by the BuildHistoryLogQuery call two lines up, so that
            // call must come first.
            var query = filteredRecord.OrderByDescending(t => deviceTimeFilter? t.DeviceTime : t.CreationTime).Take(_outputLimit);
            var output = await ConvertQueryToList(query, true);
            return await _historyLogsExcelExporter.ExportToFile(output);
        }

        /// <summary>
        /// Returns the cardholder's 100 most recent events by id, left-joined to sites so events
        /// without a matching site still appear with a null SiteName.
        /// </summary>
        public async Task<IList<CardholderEventDto>> GetCardholderActivityEvents(int cardholderId)
        {
            var query = _historyLogRepository.GetAll()
                .Where(e => e.CardHolderId == cardholderId)
                .OrderBy("id desc")
                .Take(100);
            var output = await (from o in query
                                join site in _siteRepository.GetAll() on o.SiteId equals site.Id into siteJoined
                                from sub in siteJoined.DefaultIfEmpty()
                                select new
                                {
                                    o.DeviceType,
                                    o.EventDescription,
                                    o.DisplayFormatResx,
                                    o.EventCode,
                                    o.DeviceTime,
                                    o.CreationTime,
                                    o.EventInfoData,
                                    o.ParentUid,
                                    o.SiteId,
                                    SiteName = sub.Name
                                }).ToListAsync();

            List<CardholderEventDto> logs = new();
            output.ForEach(o =>
            {
                // When DeviceTime is null the event falls back to CreationTime marked as UTC, so
                // every entry has a time.
                logs.Add(
                    new CardholderEventDto
                    {
                        EventDescription = o.EventDescription,
                        DeviceTime = o.DeviceTime ?? CommonHelper.ApplyUtcDateTimeKind(o.CreationTime).Value,
                        ControllerInfo = o.ParentUid,
                        SiteName = o.SiteName
                    }
                );
            });

            return logs;
        }

        /// <summary>
        /// Take(100) is applied before the DeviceTime filter, so only the 100 latest rows by id are
        /// examined and those without a DeviceTime are dropped, which can leave fewer than 100
        /// results.
        /// </summary>
        public async Task<IList<CardholderRegionDto>> GetCardholderRegionEvents(int cardholderId)
        {
            var query = _historyLogRepository.GetAll()
                .Where(e => e.CardHolderId == cardholderId)
                .OrderBy("id desc")
                .Take(100)
                .Where(o => o.DeviceTime != null);

            // The cast cannot hit a null because the query already keeps only rows with a
            // DeviceTime.
            return await query.Select(o => new CardholderRegionDto
            {
                EventDescription = o.EventDescription,
                DeviceTime = (DateTime)o.DeviceTime!
            }).ToListAsync();
        }
    }
}
