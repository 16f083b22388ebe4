/*
 * Produces the MELLALIO summary report. Run reads the Operator parameter as the generator name,
 * fetches MELLALIOSummary records from the report service using the parameters as given, and
 * renders them through the inherited Run overload with the MellalioSummaryReport.dlex template.
 * GetFilters is not overridden, so the filter text comes from the base class. Exceptions are not
 * caught here and reach the awaiting caller.
 */
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using ceTe.DynamicPDF.LayoutEngine;
using ceTe.DynamicPDF.ReportWriter;
using ceTe.DynamicPDF.ReportWriter.ReportElements;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using quadavan.Storage;

namespace quadavan.Services
{
    /// <summary>
    /// Bound to ReportType.MellalioSummaryReport; summarises CAGs using the base filter text.
    /// </summary>
    [Report(ReportType.MellalioSummaryReport)]
    class MellalioSummaryReportWorker : ReportWorkerBase
    {
        public MellalioSummaryReportWorker(ILogger logger, 
        ILocalizationSource localizationSource,
        ITempFileCacheManager tempFileCacheManager,
        IReportService reportService,
        ILordavoUserEmailer userEmailer ) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Operator);
            List<MELLALIOSummary> records = await _reportService.GetMellalioRecords(parameters);
            await Run(parameters, reportType, GetResourcePath(@"MellalioSummaryReport.dlex"), records, extraInfo);
        }        
    }
}
