/*
 * Builds the rows of a history-log report by reading raw log records, filtering them by the action
 * parameters, and shaping each one into a report row. Run passes a layout resource and the
 * finished row list to the base class's Run overload. FilterByLinqToEntities reads every filter
 * value from the parameters and composes a single query over raw SQL with LINQ filters, ordering
 * and a row cap. Each record it returns goes through the HistoryLogLite overload of
 * TranslateHistoryLogReportRow, which converts the record to a HistoryLog and hands it to the
 * HistoryLog overload. Long descriptions are then split into extra rows. The method also sets the
 * shared _reportGeneratorName field before the query reads it.
 */
using Abp.Extensions;
using Abp.Localization.Sources;
using Castle.Core.Logging;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using quadavan.Authorization.Users;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Abp.Domain.Entities.Auditing;

namespace quadavan.Services
{
    /// <summary>
    /// The attribute ties this worker to the history report type. All filtering and row shaping
    /// happen in FilterByLinqToEntities, which Run calls.
    /// </summary>
    [Report(ReportType.History)]
    class HistoryReportWorker : ReportWorkerBase
    {
        // Only split descriptions that exceed this length -- shorter
        // descriptions stay on one row.
        private const int MaxPdfDescriptionLength = 265;

        //**********************************************************************
        /// <summary>
        /// Constructor.
        /// </summary>
        //**********************************************************************
        public HistoryReportWorker(
            Microsoft.Extensions.Logging.ILogger logger,
            ILocalizationSource localizationSource,
            ITempFileCacheManager tempFileCacheManager,
            IReportService     reportService,
            ILordavoUserEmailer userEmailer) :
            base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        //**********************************************************************
        /// <summary>
        /// Run a report.
        /// </summary>
        //**********************************************************************
        public override async Task Run(
            IList<ActionParameter> parameters, 
            ReportType reportType,
            string extraInfo)
        {
            // Arguments are evaluated left to right, so the layout path is resolved and the whole
            // row list is built synchronously before the base Run overload is awaited.
            await Run(
                parameters,
                reportType, 
                GetResourcePath ("SimpleReportWithCoverPage.dlex"),
                FilterByLinqToEntities(parameters),
                extraInfo);
        }

        //**********************************************************************
        /// <summary>
        /// Filter by SQL statement
        /// </summary>
        //**********************************************************************
        private List<HistoryLogDto> FilterByLinqToEntities(IList<ActionParameter> parameters)
        {
            // Local time, used only by the two elapsed-time console messages below.
            DateTime startDate = DateTime.Now;
            // The context is disposed at the end of the using block, so the query must be fully
            // enumerated inside it, as the foreach below does.
            using (var objDbContext = quadavanServiceDbContext.CreateDbContext())
            {
                var description = ControlHelper.ParseParameter(parameters, ActionParameterType.EventDescription);
                var regionIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Region);
                var siteIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Site);
                var operatorIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Operator);
                var userNumberFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.UserNumber);
                var cardholderIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.CardholderId);
                var controllerIdFilter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.ControllerId);
                var eventType1Filter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.EventType1);
                var eventType2Filter = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.EventType2);
                // A value of 0 for any of these filters means "no filter" and becomes null, so the
                // matching Where clause lets every row through. The region id is not nulled here;
                // the region clause checks it for 0 itself.
                if (eventType1Filter == 0)
                {
                    eventType1Filter = null;
                }
                if (eventType2Filter == 0)
                {
                    eventType2Filter = null;
                }
                if (siteIdFilter == 0)
                {
                    siteIdFilter = null;
                }
                if (operatorIdFilter == 0)
                {
                    operatorIdFilter = null;
                }
                if (userNumberFilter == 0)
                {
                    userNumberFilter = null;
                }
                if (cardholderIdFilter == 0)
                {
                    cardholderIdFilter = null;
                }
                if (controllerIdFilter == 0)
                {
                    controllerIdFilter = null;
                }

                // The device type number is turned into a device-type list further down, and a
                // null list applies no device-type filter.
                var deviceType = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.DeviceType);

                var deviceTimeDefault = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.DeviceTime);
                // Only a DeviceTime parameter of exactly 1 switches filtering and ordering from
                // CreationTime to DeviceTime. When filtering on creation time, true is passed as
                // the third argument of ParseParameterDateTime.
                bool deviceTimeFilter = deviceTimeDefault == 1;
                var startTime = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.StartTime, !deviceTimeFilter);
                var endTime = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.EndTime, !deviceTimeFilter);
                if (endTime != null)
                {
                    // Widens the end bound so rows inside its final second still match. For
                    // example, an end of 10:00:00 becomes 10:00:00.999.
                    endTime += TimeSpan.FromMilliseconds(999);
                }

                // Without a MaxAmountOfRecords parameter, at most 1000 records are read.
                var maxAmountOfRecords = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.MaxAmountOfRecords) ?? 1000;

                var duration = ControlHelper.ParseParameter(parameters, ActionParameterType.Duration);
                // A duration other than None replaces any start and end given. The window ends at
                // the current UTC time and reaches back by DurationNumber units, which defaults to
                // 1. It always filters on CreationTime.
                if (duration != null && duration != $"{DurationType.None}")
                {
                    deviceTimeFilter = false;
                    endTime = DateTime.UtcNow;
                    var durationNumber = ControlHelper.ParseParameterNumber (parameters, ActionParameterType.DurationNumber) ?? 1;
                    TimeSpan calculatedTimeSpan = ControlHelper.ConvertDurationToTimeSpan(durationNumber, duration);
                    startTime = endTime - calculatedTimeSpan;
                }

                // The recipient address is stored in the shared field, and the region filter
                // compares it against a fixed generator name.
                _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.RecipientAddress);

                List<int> regionIdsFilter = null;
                bool fullAccess = false;
                // The DeviceTypes parameter is read here as a JSON list of region ids, not device
                // types.
                var regionIdsJson = ControlHelper.ParseParameter(parameters, ActionParameterType.DeviceTypes);
                if (!string.IsNullOrEmpty(regionIdsJson))
                {
                    try
                    {
                        regionIdsFilter = JsonSerializer.Deserialize<List<int>>(regionIdsJson);

                        if (regionIdsFilter != null)
                        {
                            // Full access is set when exactly one id comes before the first 0 and
                            // the list contains 1 anywhere. For example, [1,0,5] gives true, and
                            // so does [2,0,1]. Without a 0, only a list of exactly [1] gives full
                            // access.
                            var sentinelIndex = regionIdsFilter.IndexOf(0);
                            if (sentinelIndex != -1)
                            {
                                var beforeSentinel = regionIdsFilter.Take(sentinelIndex).ToList();
                                fullAccess = beforeSentinel.Count == 1 && regionIdsFilter.Contains(1);
                            }
                            else
                            {
                                fullAccess = regionIdsFilter.Count == 1 && regionIdsFilter.Contains(1);
                            }
                        }
                    }
                    catch { regionIdsFilter = new List<int>(); }
                }

                List<DeviceType> deviceTypesFilter = TcUtility.ConvertDeviceTypeFilter(deviceType);

                // The wildcards turn the description into a "contains" match. FromSqlInterpolated
                // sends the value as a SQL parameter, not as part of the SQL text.
                var descriptionQueryLike = $"%{description}%";

                // EF Core composes the LINQ operators below on top of the raw SELECT. Select
                // limits the columns read to those in HistoryLogLite, and captured locals such as
                // startTime go to the database as query parameters.
                var query = (
                    String.IsNullOrEmpty (description) ? 
                    objDbContext.HistoryLogs.FromSqlRaw("SELECT * FROM dbo.UmsHistoryLog") :
                    objDbContext.HistoryLogs.FromSqlInterpolated($"SELECT * FROM dbo.UmsHistoryLog WHERE EventDescription like {descriptionQueryLike}")
                )
                .Select(h => new HistoryLogLite
                {
                    CreationTime = h.CreationTime,
                    DeviceTime = h.DeviceTime,
                    DeviceAddress = h.DeviceAddress,
                    EventDescription = h.EventDescription,
                    DeviceName = h.DeviceName,
                    EventCode = h.EventCode,
                    DeviceType = h.DeviceType ,
                    EventInfoData = h.EventInfoData,
                    OperatorId = h.OperatorId,
                    UserNumber = h.UserNumber,
                    CardHolderId = h.CardHolderId,
                    ControllerId = h.ControllerId,
                    RegionId = h.RegionId,
                    SiteId = h.SiteId,
                    DisplayFormatResx = h.DisplayFormatResx
                })
                // Time filtering
                .Where(h => 
                    (deviceTimeFilter
                        ? (h.DeviceTime != null && (startTime == null || h.DeviceTime >= startTime) && (endTime == null || h.DeviceTime <= endTime))
                        : ((startTime == null || h.CreationTime >= startTime) && (endTime == null || h.CreationTime <= endTime)))
                )
                // Region/site/user filtering
                .Where(h => (fullAccess || regionIdFilter == null || regionIdFilter == 0)
                    ? (regionIdsFilter == null || h.RegionId == null || regionIdsFilter.Contains((int)h.RegionId!))
                    : (regionIdFilter > 0
                        && ((regionIdsFilter != null && regionIdsFilter.Contains((int)h.RegionId!))
                            || (int)h.RegionId! == 1
                            || (_reportGeneratorName != "LordaVo System" && regionIdFilter == (int)h.RegionId!)))
                )
                .Where(h => siteIdFilter == null || h.SiteId == siteIdFilter.Value)
                .Where(h => operatorIdFilter == null || h.OperatorId == operatorIdFilter.Value)
                .Where(h => userNumberFilter == null || h.UserNumber == userNumberFilter.Value)
                .Where(h => cardholderIdFilter == null || h.CardHolderId == cardholderIdFilter.Value)
                .Where(h => controllerIdFilter == null || h.ControllerId == controllerIdFilter.Value)
                // Event type filtering
                .Where(h => (eventType1Filter == null && eventType2Filter == null)
                    || (eventType1Filter != null && h
                        .EventCode == eventType1Filter.Value
                        || eventType2Filter != null && h.EventCode == eventType2Filter.Value

                ))
                // Device type filtering 
                .Where(h => deviceTypesFilter == null
                    || deviceTypesFilter.Contains(h.DeviceType))
                .OrderByDescending(t => (deviceTimeFilter ? t.DeviceTime : t.CreationTime))
                .Take(maxAmountOfRecords);

                // The query runs only when the foreach enumerates it, so this first timing covers
                // parameter parsing and query building alone.
                var beforeExecutionTimeInterval = DateTime.Now.Subtract(startDate);

                Console.WriteLine($"1. FilterByLinqToEntities query elapsed time {beforeExecutionTimeInterval.TotalMilliseconds}");

                // Each record from the query becomes one report row, plus continuation rows for
                // long descriptions. Because splitting happens after Take, the row count can
                // exceed maxAmountOfRecords.
                List<HistoryLogDto> rows = [];
                foreach (var historyLogObj in query)
                {
                    HistoryLogDto dtoRow = TranslateHistoryLogReportRow(historyLogObj);
                    // Creation time goes through ConvertToLocalTime with the parameters, but
                    // device time is formatted as stored, with no conversion.
                    dtoRow.CreationTimeText = ConvertToLocalTime(dtoRow.CreationTime, parameters, AuDateTimeFormat);
                    if (dtoRow.DeviceTime != null)
                    {
                        dtoRow.DeviceTimeText = dtoRow.DeviceTime.Value.ToString(AuDateTimeFormat);
                    }

                    // Split long descriptions into multiple table rows
                    // so no text is cut off in the PDF output
                    if (dtoRow.EventDescription != null && dtoRow.EventDescription.Length > MaxPdfDescriptionLength)
                    {
                        // The split runs on the description after TranslateHistoryLogReportRow has
                        // replaced it with any extended description.
                        var lines = SplitAtWordBoundary(dtoRow.EventDescription, MaxPdfDescriptionLength);
                        dtoRow.EventDescription = lines[0];
                        rows.Add(dtoRow);

                        for (int i = 1; i < lines.Count; i++)
                        {
                            // Continuation rows carry only the remaining text, so the other
                            // columns stay blank and the text reads as extra lines of the row
                            // above.
                            rows.Add(new HistoryLogDto
                            {
                                EventDescription = lines[i]
                            });
                        }
                    }
                    else
                    {
                        rows.Add(dtoRow);
                    }
                }

                // Measures from the same start point, so this figure includes the first one plus
                // query execution and row translation.
                beforeExecutionTimeInterval = DateTime.Now.Subtract(startDate);

                Console.WriteLine($"2. FilterByLinqToEntities translation elapsed time {beforeExecutionTimeInterval.TotalMilliseconds}");


                if (rows.Count == 0)
                {
                    // An empty result still yields one row, stamped with the current time and the
                    // localized "NoResultFound" text, so the report is never empty.
                    rows.Add (new HistoryLogDto
                    {
                        CreationTime = DateTime.Now,
                        EventDescription = _localizationSource.GetString ("NoResultFound")
                    });
                }
                return rows;
            }
        }

        //**********************************************************************
        /// <summary>
        /// Split a string into chunks that fit within a maximum length.
        /// Breaks at spaces or commas so no word or number is cut in half.
        /// All characters are preserved -- nothing is discarded.
        /// </summary>
        //**********************************************************************
        private static List<string> SplitAtWordBoundary(string text, int maxLength)
        {
            // Each pass cuts one chunk of at most maxLength characters from the front of text
            // until the rest fits.
            var lines = new List<string>();
            while (text.Length > maxLength)
            {
                // Searches backward from index maxLength-1 for the last space or comma. A chunk
                // ends just before that character, so it never exceeds maxLength.
                int breakPoint = text.LastIndexOfAny([' ', ','], maxLength - 1);
                // A result of -1 means no separator was found, and 0 means the only one is at the
                // very start. Either case would give no progress, so the text is hard-cut at
                // maxLength.
                if (breakPoint <= 0)
                {
                    breakPoint = maxLength;
                }
                lines.Add(text.Substring(0, breakPoint));
                // TrimStart removes a space left at the break, while a comma stays at the start of
                // the next chunk. With maxLength 10, "alpha beta gamma" breaks at index 5 and
                // gives "alpha" and "beta gamma".
                text = text.Substring(breakPoint).TrimStart();
            }
            // Text that was already short enough, or the final remainder, becomes the last chunk.
            // An empty string yields an empty list.
            if (text.Length > 0)
            {
                lines.Add(text);
            }
            return lines;
        }

        //**********************************************************************
        /// <summary>
        /// Convert a HistoryLog to HistoryLogDto for PDF generation.
        /// EventInfoData is parsed here for ExtendedDescription resolution.
        /// </summary>
        //**********************************************************************
        private HistoryLogDto TranslateHistoryLogReportRow(HistoryLog historyLog)
        {
            // EventText is always empty, and TypeText is the localized string keyed by the device
            // type enum's name.
            HistoryLogDto outputDto = new HistoryLogDto
            {
                CreationTime = historyLog.CreationTime,
                DeviceTime = historyLog.DeviceTime,
                DeviceName = historyLog.DeviceName,
                EventDescription = historyLog.EventDescription,
                EventText = "",
                TypeText = _localizationSource.GetString ($"{historyLog.DeviceType}")
            };

            // Only parse EventInfoData if there might be extended description
            if (!string.IsNullOrEmpty(historyLog.EventInfoData))
            {
                try
                {
                    // An extended description replaces EventDescription only when the JSON parses,
                    // HasValue is true and ExtendedDescription is non-empty. Any parse exception
                    // keeps the original text.
                    EventInfoDataDb? eventInfoDataDb = JsonSerializer.Deserialize<EventInfoDataDb>(historyLog.EventInfoData);
                    if (eventInfoDataDb != null && eventInfoDataDb.HasValue && !string.IsNullOrEmpty(eventInfoDataDb.ExtendedDescription))
                    {
                        outputDto.EventDescription = eventInfoDataDb.ExtendedDescription;
                    }
                }
                catch (Exception)
                {
                    // Ignore parse errors - use original EventDescription
                }
            }

            // Access-control rows leave DeviceAddress unset on the row; every other device type
            // shows it.
            if( historyLog.DeviceType != DeviceType.AccessControl )
            {
                outputDto.DeviceAddress = historyLog.DeviceAddress;
            }

            return outputDto;
        }

        /// <summary>
        /// Projection target for the query's Select. It mirrors the HistoryLog fields that the
        /// filters and row translation read.
        /// </summary>
        public class HistoryLogLite
        {
            public DateTime CreationTime { get; set; }
            public DateTime? DeviceTime { get; set; }
            public int? DeviceAddress { get; set; }
            public string DeviceName { get; set; }
            public string EventDescription { get; set; }
            public int EventCode { get; set; }
            public DeviceType DeviceType { get; set; }
            public string EventInfoData { get; set; }
            public long? OperatorId { get; set; }
            public int? UserNumber { get; set; }
            public int? CardHolderId { get; set; }
            public int? ControllerId { get; set; }
            public int? RegionId { get; set; }
            public int? SiteId { get; set; }
            public string DisplayFormatResx { get; set; }
        }

        // Convert a HistoryLogLite (projected from SQL) to HistoryLogDto
        private HistoryLogDto TranslateHistoryLogReportRow(HistoryLogLite historyLogObj)
        {
            // Overload resolution picks this method for query results. It copies the projection
            // into a HistoryLog so the same translation serves both record types.
            var historyLog = ConvertToHistoryLog(historyLogObj);
            return TranslateHistoryLogReportRow(historyLog);
        }

        /// <summary>
        /// Copies each projected field one to one into a new HistoryLog. Any HistoryLog fields not
        /// listed keep their default values.
        /// </summary>
        public static HistoryLog ConvertToHistoryLog (HistoryLogLite historyLogLite)
        {
            HistoryLog outputObj = new HistoryLog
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
                UserNumber = historyLogLite.UserNumber,
                CardHolderId = historyLogLite.CardHolderId,
                ControllerId = historyLogLite.ControllerId,
                RegionId = historyLogLite.RegionId,
                SiteId = historyLogLite.SiteId,
                DisplayFormatResx = historyLogLite.DisplayFormatResx,
            };
            return outputObj;
        }
    }
}
