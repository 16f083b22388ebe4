/*
 * Produces the cardholder device-access subreport. Run reads the Operator parameter as the
 * generator name, fetches CardholderDeviceAccess records with the given parameters, and renders
 * them through the inherited Run overload using the CardholderDeviceAccessSubReport.dlex template.
 * GetFilters builds the filter text: an optional device line, then the record limit and the
 * optional region and operator lines from GetCommonReportFilters.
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
    [Report(ReportType.CardholderDeviceAccessSubReport)]
    class CardholderDeviceAccessWorker : ReportWorkerBase
    {
        public CardholderDeviceAccessWorker(ILogger logger, 
        ILocalizationSource localizationSource,
        ITempFileCacheManager tempFileCacheManager,
        IReportService reportService,
        ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Operator);
            List<CardholderDeviceAccess> records = await _reportService.GetCardholderDeviceAccessRecords(parameters);
            await Run(parameters, reportType, GetResourcePath(@"CardholderDeviceAccessSubReport.dlex"), records, extraInfo);
        }

        protected override string GetFilters(IList<ActionParameter> parameters)
        {
            // A device id of -1 is treated the same as no device, so neither produces a Device
            // line.
            int? deviceId = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.Device);
            GetCommonReportFilters(parameters, out var regionId, out var operatorId, out var outputLimit, out var regionName, out var operatorName);
            StringBuilder stringBuilder = new StringBuilder();
            // Example: deviceId 7, a limit of 100 and no region or operator give "Device: " plus
            // GetDeviceName(7), then "\r\nRecord limit: 100\r\n". deviceId -1 gives only the
            // record limit line.
            stringBuilder.Append(deviceId.HasValue && deviceId.GetValueOrDefault() != -1 ? ("Device: " + GetDeviceName(deviceId) + "\r\n") : "").Append($"Record limit: {outputLimit}\r\n").Append(!regionId.HasValue ? "" : ("Send to region: " + regionName + "\r\n")).Append(!operatorId.HasValue ? "" : ("Email to operator: " + operatorName + "\r\n"));
            return stringBuilder.ToString();
        }
    }
}
