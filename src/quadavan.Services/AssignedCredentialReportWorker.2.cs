/*
 * Produces the assigned-credentials report. Run reads the Operator parameter as the generator name
 * and fetches credential records from the report service using the unchanged parameter list. It
 * then hands the records, with the AssignedCredentialReport.dlex template, to the inherited Run
 * overload. There is no try/catch here, so exceptions reach the caller, and GetFilters is not
 * overridden.
 */
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using quadavan.Storage;

namespace quadavan.Services
{
    [Report(ReportType.AssignedCardsReport)]
    class AssignedCredentialReportWorker : ReportWorkerBase
    {
        public AssignedCredentialReportWorker(ILogger logger,
        ILocalizationSource localizationSource,
        ITempFileCacheManager tempFileCacheManager,
        IReportService reportService,
        ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Operator);
            List<CredentialForViewDto> records = await _reportService.GetAssignedCredentialRecords(parameters);
            await Run(parameters, reportType, GetResourcePath(@"AssignedCredentialReport.dlex"), records, extraInfo);
        }
    }
}
