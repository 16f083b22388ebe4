/*
 * Builds the cardholder device access report. Run stores the Firstname parameter as the generator
 * name, fetches the records, and renders them with CardholderDeviceAccessSubReport.dlex through
 * the base Run. GetFilters describes the selected device and the common report filters.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Dtos;
using quadavan.Reports.Dtos;
using quadavan.RestHelper;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services
{
    [Report(ReportType.CardholderDeviceAccess)]
    internal class CardholderDeviceAccessWorker : ReportWorkerBase
    {
        public CardholderDeviceAccessWorker(ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager,
            quadavan.Services.IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        { }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Firstname);
            var records = await _reportService.GetCardholderDeviceAccessRecords(parameters);
            await Run(parameters, reportType, GetResourcePath("CardholderDeviceAccessSubReport.dlex"), records, extraInfo);
        }
        protected override string GetFilters(IList<ActionParameter> parameters)
        {
            // The device id is read from the CardholderList parameter, the same source
            // AllCardholdersAccessWorker uses.
            int? iDevice = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.CardholderList);

            GetCommonReportFilters(parameters, out int? sendToRegion, out int? emailToOperator, out int maxLimit,
                                                out string targetPropertyName, out string operatorEmail);
            // A null or -1 id gives no device line, while 0 or any other value prints "Device: "
            // with GetDeviceName. The record limit line is always written. Region and operator
            // lines appear only when their ids are neither null nor 0.
            return new StringBuilder()
                .Append((iDevice == null || iDevice == -1) ? "" : "Device: " + GetDeviceName(iDevice) + "\r\n")
                .Append($"Record limit: {maxLimit}\r\n")
                .Append((sendToRegion !=null && sendToRegion != 0) ? "Send to region: " + targetPropertyName + "\r\n" : "")
                .Append((emailToOperator != null && emailToOperator != 0) ? "Email to operator: " + operatorEmail + "\r\n" : "")
                .ToString();
        }
    }
}
