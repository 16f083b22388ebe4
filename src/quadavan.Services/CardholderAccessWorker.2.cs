/*
 * Produces the cardholder-access subreport. Run reads the Operator parameter as the generator
 * name, fetches CardholderAccess records from the report service with the parameters as given, and
 * passes them with the CardholderAccessSubReport.dlex template to the inherited Run overload. No
 * exceptions are caught here, and no filter text override is defined, unlike the device-access
 * worker.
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
    [Report(ReportType.CardholderAccessSubReport)]
    class CardholderAccessWorker : ReportWorkerBase
    {
        public CardholderAccessWorker(ILogger logger, 
        ILocalizationSource localizationSource,
        ITempFileCacheManager tempFileCacheManager,
        IReportService reportService,
        ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Operator);
            // The whole parameter list is forwarded unchanged to the report service.
            List<CardholderAccess> records = await _reportService.GetCardholderAccessRecords(parameters);
            await Run(parameters, reportType, GetResourcePath(@"CardholderAccessSubReport.dlex"), records, extraInfo);
        }
    }
}
