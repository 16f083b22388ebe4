/*
 * Builds the rows of the history report by reading history log entries from the database,
 * filtering them by the action parameters and shaping them into display rows. Run gets the row
 * list from FilterByLinqToEntities and hands it, with a report layout path, to the base class Run.
 * The filter method composes one query: it projects each log into HistoryLogLite, applies the
 * time, region, site, operator, cardholder, event and device type filters, sorts the newest first
 * and caps the count. Each result is then copied into a HistoryLog and translated into a
 * HistoryLogDto with formatted time text. An empty result is replaced by a single placeholder row.
 */
using Abp.Localization.Sources;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Authorization.Users;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceDistribution;
using quadavan.Configuration;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore;
using quadavan.Storage;
using quadavan.ApplicationServices;

namespace quadavan.Services
{
    /// <summary>
    /// The attribute ties this worker to the history report type; the class adds no state of its
    /// own beyond what its base holds.
    /// </summary>
    [Report(ReportType.HistoryReport)]
    internal class HistoryReportWorker : ReportWorkerBase
    {
        public HistoryReportWorker(
            ILogger logger,
            ILocalizationSource localizationSource,
            ITempFileCacheManager tempFileCacheManager,
            IReportService reportService
            , ILordavoUserEmailer userEmailer
            ) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        { }

        /// <summary>
        /// Projection target for the query, carrying only the log columns that the filters and the
        /// translation read.
        /// </summary>
        public class HistoryLogLite
        {
            public DateTime CreationTime { get; set; }
            /// <summary>
            /// Rows with no device time are dropped whenever filtering is by device time.
            /// </summary>
            public DateTime? DeviceTime { get; set; }
            public int? DeviceAddress { get; set; }
            public string DeviceName { get; set; }
            public string EventDescription { get; set; }
            public int EventCode { get; set; }
            public DeviceType DeviceType { get; set; }
            public string EventInfoData { get; set; }
            public long? OperatorId { get; set; }
            public int? CardHolderId { get; set; }
            /// <summary>
            /// A region of 1 is let through by the specific-region filter regardless of the
            /// requested region.
            /// </summary>
            public int? RegionId { get; set; }
            public int? SiteId { get; set; }
            public string DisplayFormatResx { get; set; }
        }

        /// <summary>
        /// The parameters are read twice, once here for filtering and once more by the base Run.
        /// </summary>
        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            var data = FilterByLinqToEntities(parameters);

            await Run<HistoryLogDto>(parameters, reportType, GetResourcePath("SimpleReportWithCoverPage.dlex"), data, extraInfo);
        }

        // Filter with query LINQ to Entities, then translate to expected report row object  
        private List<HistoryLogDto> FilterByLinqToEntities(IList<ActionParameter> parameters)
        {
            // Start mark for the two cumulative timings written to the console below.
            var stopWatch1 = DateTime.Now;
            using var dbContext = quadavanServiceDbContext.CreateDbContext();

            var reportType = parameters.ParseParameter(ActionParameterType.ReportType);
            var regionIdFilter = parameters.ParseParameterNumber(ActionParameterType.RegionId);
            var siteIdFilter = parameters.ParseParameterNumber(ActionParameterType.SiteId);
            var operatorIdFilter = parameters.ParseParameterNumber(ActionParameterType.OperatorId);
            var cardholderFilter = parameters.ParseParameterNumber(ActionParameterType.CardHolderId);
            var cardholderIdFilter = parameters.ParseParameterNumber(ActionParameterType.CardNumber);
            var eventType1Filter = parameters.ParseParameterNumber(ActionParameterType.EventType1);
            var eventType2Filter = parameters.ParseParameterNumber(ActionParameterType.EventType2);
            var deviceTypesFilter = parameters.ParseParameterNumber(ActionParameterType.DeviceTypes);
            // Device time filtering is on only when the parameter parses to exactly 1; any other
            // value, or none, filters on creation time.
            var deviceTimeFilter = parameters.ParseParameterNumber(ActionParameterType.DeviceTimeFilter) is 1;
            var startTime = parameters.ParseParameterDateTime(ActionParameterType.StartTime, !deviceTimeFilter);
            var endTime = parameters.ParseParameterDateTime(ActionParameterType.EndTime, !deviceTimeFilter) + TimeSpan.FromMilliseconds(999); // 2024-04-02 00:00:00.000 => will include data from 2024-04-01 23:59:59.999 to 2024-04-02 00:00:00.000
            // When no limit is given, at most 1000 rows are returned.
            var reportLimit = parameters.ParseParameterNumber(ActionParameterType.ReportLimit) ?? 1000;
            var duration = parameters.ParseParameter(ActionParameterType.Duration);
            if (duration != null)
            {
                // A Today duration keeps the explicit start and end times; any other duration
                // replaces them with a window ending now in UTC, always on creation time. For
                // example, with General set to 3, the start is now minus
                // ConvertDurationToTimeSpan(3, duration); with General missing, the count defaults
                // to 1.
                if (duration != $"{DurationType.Today}")
                {
                    deviceTimeFilter = false;
                    endTime = DateTime.UtcNow;
                    var timeValue = parameters.ParseParameterNumber(ActionParameterType.General) ?? 1;
                    var timeSpan = ControlHelper.ConvertDurationToTimeSpan(timeValue, duration);
                    startTime = endTime - timeSpan;
                }
            }

            // Stored in the base class field for use outside this method.
            _reportGeneratorName = parameters.ParseParameter(ActionParameterType.GeneratorName);

            // Parse region IDs filter to List<int>
            List<int> regionIdsFilter = null;
            var fullAccess = false;
            var regionIdsFilterString = parameters.ParseParameter(ActionParameterType.RegionIds);
            if (!string.IsNullOrEmpty(regionIdsFilterString))
            {
                try
                {
                    regionIdsFilter = JsonSerializer.Deserialize<List<int>>(regionIdsFilterString);
                    // Normalize for Full Access check
                    if (regionIdsFilter != null)
                    {
                        // Full access is decided from the list. If a 0 is present, exactly one id
                        // must come before it and 1 must appear somewhere; [1,0,5] gives full
                        // access. Without a 0, only the list [1] gives full access.
                        var regionZeroIndex = regionIdsFilter.IndexOf(0);
                        if (regionZeroIndex != -1)
                        {
                            var cl = regionIdsFilter.Take(regionZeroIndex).ToList();
                            fullAccess = cl.Count == 1 && regionIdsFilter.Contains(1);
                        }
                        else
                        {
                            fullAccess = regionIdsFilter.Count == 1 && regionIdsFilter.Contains(1);
                        }
                    }
                }
                catch
                {
                    // Unparsable JSON leaves an empty list, so the region filter then rejects
                    // every row that has a non-null region unless the specific-region branch lets
                    // it through by region 1.
                    regionIdsFilter = new List<int>();
                }
            }

            // A null result means no device type filtering.
            var deviceTypes = deviceTypesFilter.ConvertDeviceTypeFilter();

            // The ReportType parameter is used as a keyword matched anywhere inside
            // EventDescription. FromSqlInterpolated sends the interpolated value as a database
            // parameter rather than splicing it into the SQL text.
            var cardholderIdKeyword = "%" + reportType + "%";
            var historyLogLites = (string.IsNullOrEmpty(reportType) 
                ? dbContext.HistoryLogs.FromSqlRaw("SELECT * FROM dbo.UmsHistoryLog").Select(h => new HistoryLogLite
                {
                    CreationTime = h.CreationTime,                
                    DeviceTime = h.DeviceTime,                    
                    DeviceAddress = h.DeviceAddress,
                    EventDescription = h.EventDescription,
                    DeviceName = h.DeviceName,
                    EventCode = h.EventCode,
                    DeviceType = h.DeviceType,
                    EventInfoData = h.EventInfoData,
                    OperatorId = h.OperatorId,
                    CardHolderId = h.CardHolderId,
                    RegionId = h.RegionId,
                    SiteId = h.SiteId,
                    DisplayFormatResx = h.DisplayFormatResx,
                 })
                : dbContext.HistoryLogs.FromSqlInterpolated($"SELECT * FROM dbo.UmsHistoryLog WHERE EventDescription like {cardholderIdKeyword}").Select(h => new HistoryLogLite
                {
                    CreationTime = h.CreationTime,
                    DeviceTime = h.DeviceTime,
                    DeviceAddress = h.DeviceAddress,
                    EventDescription = h.EventDescription,
                    DeviceName = h.DeviceName,
                    EventCode = h.EventCode,
                    DeviceType = h.DeviceType,
                    EventInfoData = h.EventInfoData,
                    OperatorId = h.OperatorId,
                    CardHolderId = h.CardHolderId,
                    RegionId = h.RegionId,
                    SiteId = h.SiteId,
                    DisplayFormatResx = h.DisplayFormatResx,
                }))
                .Where(t => deviceTimeFilter
                        ? (t.DeviceTime != null && (startTime == null || t.DeviceTime >= startTime) && (endTime == null || t.DeviceTime <= endTime))
                        : ((startTime == null || t.CreationTime >= startTime) && (endTime == null || t.CreationTime <= endTime)))
                .Where(t => (fullAccess || regionIdFilter == null || regionIdFilter == 0)
                        ? (regionIdsFilter == null || t.RegionId == null || regionIdsFilter.Contains((int)t.RegionId))
                        :
                        // RegionId is specified 
                        // Region filter include RegionIds = 1 (site not specify region)
                        (regionIdFilter > 0 && ((regionIdsFilter != null && t.RegionId == regionIdFilter && regionIdsFilter.Contains((int)t.RegionId)) || (int)t.RegionId == 1)))
                .Where(t => siteIdFilter == null || t.SiteId == siteIdFilter.Value)
                .Where(t => operatorIdFilter == null || t.OperatorId == operatorIdFilter.Value)
                .Where(t => (cardholderFilter == null || t.CardHolderId == cardholderFilter.Value))
                .Where(t => (cardholderIdFilter == null || t.CardHolderId == cardholderIdFilter.Value))
                .Where(t => (eventType1Filter != null && eventType2Filter != null) ? (t.EventCode == eventType1Filter.Value || t.EventCode == eventType2Filter.Value) :
                        (eventType1Filter != null ? t.EventCode == eventType1Filter.Value :
                        (eventType2Filter != null ? t.EventCode == eventType2Filter.Value : true)))
                .Where(t => deviceTypes == null || deviceTypes.Contains(t.DeviceType))
                .OrderByDescending(t => deviceTimeFilter ? t.DeviceTime : t.CreationTime)
                .Take(reportLimit);

            // The query has not run yet; it is only enumerated in the loop below, so this first
            // timing covers building the query, not executing it.
            var stopWatch2 = DateTime.Now.Subtract(stopWatch1);
            var elapsedTimeCreateQuery2 = stopWatch2.TotalMilliseconds.ToString();
            Console.WriteLine($"1. FilterByLinqToEntities query elapsed time {elapsedTimeCreateQuery2}");

            List<HistoryLogDto> mappedHistoryLogDtos = new();
            // Enumerating here executes the whole composed query, so every filter, the ordering
            // and the limit apply in the database.
            foreach (var historyLogLite in historyLogLites)
            {
                var hld = TranslateHistoryLogReportRow(historyLogLite);
                // Creation time goes through the local time conversion driven by the parameters,
                // while device time below is formatted as stored, without conversion.
                hld.CreationTimeText = ConvertToLocalTime(hld.CreationTime, parameters, AuDateTimeFormat);
                if (hld.DeviceTime != null)
                {
                    hld.DeviceTimeText = $"{hld.DeviceTime.Value.ToString(AuDateTimeFormat)}";
                }
                mappedHistoryLogDtos.Add(hld);
            }

            // Measured from the same start mark, so this second figure includes the first, the
            // query execution and the translation.
            stopWatch2 = DateTime.Now.Subtract(stopWatch1);
            elapsedTimeCreateQuery2 = stopWatch2.TotalMilliseconds.ToString();
            Console.WriteLine($"2. FilterByLinqToEntities translation elapsed time {elapsedTimeCreateQuery2}");

            // The placeholder makes sure the report always gets at least one row to show the
            // localized no-result text.
            if (mappedHistoryLogDtos.Count == 0)
            {
                // Add just one event to display No Result Found in the report
                mappedHistoryLogDtos.Add(new()
                {
                    CreationTime = DateTime.Now,
                    EventDescription = _localizationSource.GetString("NoResultFound"),
                });
            }
            return mappedHistoryLogDtos;
        }

        /// <summary>
        /// The report text is left empty, and the type text is looked up as a localized string
        /// keyed by the device type name.
        /// </summary>
        private HistoryLogDto TranslateHistoryLogReportRow(HistoryLog historyLog)
        {
            var r = new HistoryLogDto
            {
                CreationTime = historyLog.CreationTime,
                DeviceTime = historyLog.DeviceTime,
                DeviceName = historyLog.DeviceName,
                EventDescription = historyLog.EventDescription,
                EventText = "",
                TypeText = _localizationSource.GetString($"{historyLog.DeviceType}")
            };

            // For Database entries the device address is left unset, so no address shows for them.
            if (historyLog.DeviceType != DeviceType.Database)
            {
                r.DeviceAddress = historyLog.DeviceAddress;
            }

            return r;
        }

        /// <summary>
        /// Routes the projected row through the full entity so that both kinds of input share a
        /// single translation path.
        /// </summary>
        private HistoryLogDto TranslateHistoryLogReportRow(HistoryLogLite historyLogObj)
        {
            var historyLog = ConvertToHistoryLog(historyLogObj);
            var r = TranslateHistoryLogReportRow(historyLog);
            return r;
        }

        /// <summary>
        /// Copies all thirteen HistoryLogLite properties one to one into a new HistoryLog entity;
        /// it reads no database and fills nothing else.
        /// </summary>
        public static HistoryLog ConvertToHistoryLog(HistoryLogLite historyLogLite)
        {
            HistoryLog historyLog = new()
            {
                CreationTime = historyLogLite.CreationTime,
                DeviceTime = historyLogLite.DeviceTime,
                DeviceAddress = historyLogLite.DeviceAddress,
                DeviceName = historyLogLite.DeviceName,
                EventCode = historyLogLite.EventCode,
                EventDescription = historyLogLite.EventDescription,
                DeviceType = historyLogLite.DeviceType,
                EventInfoData = historyLogLite.EventInfoData,
                OperatorId = historyLogLite.OperatorId,
                CardHolderId = historyLogLite.CardHolderId,
                RegionId = historyLogLite.RegionId,
                SiteId = historyLogLite.SiteId,
                DisplayFormatResx = historyLogLite.DisplayFormatResx
            };
            return historyLog;
        }
    }
}
