/*
 * Produces the cardholders-in-MELLALIO subreport. Run reads the Operator parameter as the
 * generator name, fetches CardholdersInMellalio records from the report service, and passes them
 * with the CardholderInMellalioSubReport.dlex template to the inherited Run overload. GetFilters
 * reads controller, MELLALIO, access-group type and access-group parameters, then appends the
 * common record limit, region and operator lines. It builds everything on one StringBuilder.
 */
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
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
    /// <summary>
    /// Bound to ReportType.CardholdersInMellalioSubReport; filters by controller, MELLALIO, access-group type
    /// and access group.
    /// </summary>
    [Report(ReportType.CardholdersInMellalioSubReport)]
    class CardholderInMellalioWorker : ReportWorkerBase
    {
        public CardholderInMellalioWorker(ILogger logger, 
        ILocalizationSource localizationSource,
        ITempFileCacheManager tempFileCacheManager,
        IReportService reportService,
        ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Operator);
            List<CardholdersInMellalio> records = await _reportService.GetCardholderInMellalioRecords(parameters);
            await Run(parameters, reportType, GetResourcePath(@"CardholderInMellalioSubReport.dlex"), records, extraInfo);
        }

        protected override string GetFilters(IList<ActionParameter> parameters)
        {
            // The Controller parameter is read here and passed to GetDeviceName. As with the
            // MELLALIO id, a value of -1 means no selection.
            int? deviceId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Controller);
            int? mellalioId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Mellalio);
            // The parsed number is cast to the enum, so a missing parameter stays null.
            AccessGroupType? value = (AccessGroupType?)ControlHelper.ParseParameterNumber(parameters, ActionParameterType.AccessGroupType);
            int? accessGroupId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.AccessGroup);
            GetCommonReportFilters(parameters, out var regionId, out var operatorId, out var outputLimit, out var regionName, out var operatorName);
            StringBuilder stringBuilder = new StringBuilder();
            // Append returns the same builder, so stringBuilder2 and stringBuilder are one
            // instance. Returning stringBuilder therefore includes everything appended through
            // either name.
            StringBuilder stringBuilder2 = stringBuilder.Append(deviceId.HasValue && deviceId.GetValueOrDefault() != -1 ? ("Controller: " + GetDeviceName(deviceId) + "\r\n") : "").Append(mellalioId.HasValue && mellalioId.GetValueOrDefault() != -1 ? ("MELLALIO: " + GetMellalioName(mellalioId) + "\r\n") : "");
            // A null type or AccessGroupType.None gives an empty string. Any other value is
            // written as the enum's own name with no label.
            string value2 = value.HasValue && value.Value != AccessGroupType.None ? $"{value}" : "";
            // The type text is followed directly by the result of GetAccessGroupName, with no
            // separator. One CRLF ends that line even when both parts are empty. The record limit
            // line is always present after it.
            stringBuilder2.Append(value2).Append(GetAccessGroupName(accessGroupId)).Append("\r\n").Append($"Record limit: {outputLimit}\r\n")
                .Append(!regionId.HasValue ? "" : ("Send to region: " + regionName + "\r\n"))
                .Append(!operatorId.HasValue ? "" : ("Email to operator: " + operatorName + "\r\n"));
            return stringBuilder.ToString();
        }
    }
}
