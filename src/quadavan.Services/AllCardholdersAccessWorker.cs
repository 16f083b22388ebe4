/*
 * Builds the all-cardholders access report as an Excel file. Run copies the caller's parameters,
 * adds a ReportFileType parameter of "excel", fetches the records from the report service, and
 * hands their Records collection to the generic base Run. GetFilters builds the filter summary
 * text from the CardholderList parameter and the values returned by GetCommonReportFilters.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Reports.Dtos;
using quadavan.RestHelper;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services
{
    [Report(ReportType.AllCardholdersAccess)]
    internal class AllCardholdersAccessWorker : ReportWorkerBase
    {
        public AllCardholdersAccessWorker(ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager, quadavan.Services.IReportService reportService, 
			ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        { }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            // Copying first leaves the caller's list without the added parameter. It also avoids
            // the NotSupportedException that Add throws when the caller passed a fixed-size list
            // such as an array.
            parameters = new List<ActionParameter>(parameters);
            parameters.Add(new ActionParameter { ActionParameterType = ActionParameterType.ReportFileType, Value = "excel" });
            var records = await _reportService.GetAllCardholdersAccessRecords(parameters);
            // Unlike the other workers, this passes null instead of a .dlex resource path and
            // names the record type explicitly.
            await Run<AllCardholdersAccess>(parameters, reportType, null, records.Records, extraInfo);
        }

        protected override string GetFilters(IList<ActionParameter> parameters)
		{
            int? cardholderid =
				ControlHelper.ParseParameterNumber(parameters, ActionParameterType.CardholderList);

            GetCommonReportFilters(parameters, out int? sendToRegion,out int? emailToOperator,out int maxLimit,
                                                out string targetPropertyName,out string operatorEmail);
			// A null or -1 id gives no device line, while any other id, including 0, prints
			// "Device: " with GetDeviceName. The record limit line is always present. Region and
			// operator lines appear only when their ids are neither null nor 0.
			return new StringBuilder()
                .Append((cardholderid == null || cardholderid == -1) ? "" : "Device: " + GetDeviceName(cardholderid) + "\r\n")
                .Append($"Record limit: {maxLimit}\r\n")
                .Append((sendToRegion !=null && sendToRegion != 0) ? "Send to region: " + targetPropertyName + "\r\n" : "")
                .Append((emailToOperator != null && emailToOperator != 0) ? "Email to operator: " + operatorEmail + "\r\n" : "")
                .ToString();
		}
    }
}
