/*
 * Workers that each produce one report type. The Report attribute lets ReportFactory find a worker
 * and create it for its ReportType. Each Run does the same steps: it stores the EntryNameOrNote
 * parameter as the report generator name, asks the report service for records using the same
 * parameters, and passes them to the shared base Run with a .dlex layout path from
 * GetResourcePath. The region occupancy worker also fills a text field for each activity's entry
 * time before rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using DynamicPDF;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.DynamicPDF.Helper;
using quadavan.DynamicPDF.Managment;
using quadavan.Entities.Dtos;
using quadavan.Helper;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.ReportService;
using quadavan.Storage;

namespace quadavan.Services
{
    #region Report Workers
    /// <summary>
    /// ReportFactory maps ReportType.UagSummaryReport to this class by reading this attribute.
    /// </summary>
    [Report(ReportType.UagSummaryReport)]
    internal class UagSummaryReportWorker : ReportWorkerBase
    {
        /// <summary>
        /// Parameter order must match the five-item argument array ReportFactory passes to
        /// Activator.CreateInstance, or no constructor will match.
        /// </summary>
        public UagSummaryReportWorker(ILogger logger,
                                      ILocalizationSource localizationSource,
                                      ITempFileCacheManager tempFileCacheManager,
                                      IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            // Stored before the base Run is called, which presumably reads this field when it
            // builds the output.
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, 
                                                                ActionParameterType.EntryNameOrNote);
            var data = await _reportService.GetUagRecords(parameters);
            // Generic argument, layout file and data list must agree: the layout is filled with
            // UAGSummary rows.
            await base.Run<UAGSummary>(parameters, reportType, GetResourcePath("UagSummaryReport.dlex"), data, extraInfo);
        }
    }

    [Report(ReportType.InactiveCardholderReport)]
    internal class InactiveCardholderReportWorker : ReportWorkerBase
    {
        public InactiveCardholderReportWorker(ILogger logger,
                                      ILocalizationSource localizationSource,
                                      ITempFileCacheManager tempFileCacheManager,
                                      IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, 
                                                                ActionParameterType.EntryNameOrNote);
            // The data list passes straight to the base Run with no changes, unlike the region
            // occupancy worker.
            var data = await _reportService.GetInactiveCardholderRecords(parameters);
            await base.Run<InactiveCardholder>(parameters, reportType, GetResourcePath("InactiveCardholderReport.dlex"), data, extraInfo);
        }
    }

    [Report(ReportType.RegionOccupancyReport)]
    internal class RegionOccupancyReportWorker : ReportWorkerBase
    {
        public RegionOccupancyReportWorker(ILogger logger,
                                      ILocalizationSource localizationSource,
                                      ITempFileCacheManager tempFileCacheManager,
                                      IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, 
                                                                ActionParameterType.EntryNameOrNote);
            // Activities are nested inside each region, so they are formatted here rather than
            // inside the layout.
            var data = await _reportService.GetRegionOccupancyRecords(parameters);
            
            foreach(var regionOccupancy in data)
            {
                foreach(var activitiy in regionOccupancy.CardholderActivities)
                {
                    // Every activity must have a DateTimeEntered value, since .Value throws on
                    // null; the text uses the Australian culture and the base class's
                    // AuDateTimeFormat.
                    activitiy.DateTimeEnteredText = activitiy.DateTimeEntered.Value.ToString(AuDateTimeFormat, CultureInfo.CreateSpecificCulture("en-AU"));
                }
            }
            
            // The layout used here is the region occupancy sub-report file, filled with the
            // formatted DTOs.
            await base.Run<RegionOccupancyReportDto>(parameters, reportType, GetResourcePath("RegionOccupancySubReport.dlex"), data, extraInfo);
        }
    }

    #endregion
}
