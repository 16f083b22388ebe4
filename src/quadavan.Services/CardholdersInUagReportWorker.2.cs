/*
 * Produces the cardholders-in-UAG report, registered under ReportType.CardholdersInUagReport but
 * rendered with the CardholdersInUagSubReport.dlex template. Run reads the Operator parameter as
 * the generator name, fetches CardholdersInUag records with the parameters unchanged, and hands
 * them to the inherited Run overload. No exceptions are caught here, and the filter text is not
 * overridden.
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
using quadavan.Reports.Dtos;
using quadavan.Storage;

namespace quadavan.Services
{
    [Report(ReportType.CardholdersInUagReport)]
    class CardholdersInUagReportWorker : ReportWorkerBase
    {
        public CardholdersInUagReportWorker(ILogger logger, 
        ILocalizationSource localizationSource,
        ITempFileCacheManager tempFileCacheManager,
        IReportService reportService,
        ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Operator);
            List<CardholdersInUag> records = await _reportService.GetCardholdersInUagRecords(parameters);
            await Run(parameters, reportType, GetResourcePath(@"CardholdersInUagSubReport.dlex"), records, extraInfo);
        }
    }
}
