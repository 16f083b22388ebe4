/*
 * Builds the report of cardholders in a MELLALIO. Run fetches the records and renders them with a
 * sub-report template. GetFilters reads the device, MELLALIO, group type and group status
 * parameters, then turns them and the common filters into the summary text that appears with the
 * report.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Abp.Localization.Sources;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Dtos;
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using quadavan.RestHelper;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;

namespace quadavan.Services
{
    [Report(ReportType.CardholdersInMellalio)]
    internal class CardholderInMellalioWorker : ReportWorkerBase
    {
        public CardholderInMellalioWorker(ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager,
          quadavan.Services.IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        { }

        /// <summary>
        /// Stores the Firstname parameter as the generator name, fetches the records, then renders
        /// them with CardholderInMellalioSubReport.dlex.
        /// </summary>
        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Firstname);
            var records = await _reportService.GetCardholderInMellalioRecords(parameters);
            await Run(parameters, reportType, GetResourcePath("CardholderInMellalioSubReport.dlex"), records, extraInfo);
        }

        /// <summary>
        /// Device and MELLALIO ids below 1, including 0 and -1, count as unset and produce no line. Any
        /// other id is printed through GetDeviceName or GetMellalioName.
        /// </summary>
        protected override string GetFilters(IList<ActionParameter> parameters)
        {
            int? iDevice = 
                ControlHelper.ParseParameterNumber(parameters, ActionParameterType.GrpDevice);

            int? iMellalio = 
                ControlHelper.ParseParameterNumber(parameters, ActionParameterType.GrpMellalio);

            int? grptype = ControlHelper.ParseParameterNumber(parameters, ActionParameterType.GrpGrptype);
            // Casting an int to an enum succeeds for any value. A number with no matching member
            // therefore prints as the number itself when appended below.
            AccessGroupType? grpType = grptype == null ? null : (AccessGroupType)grptype;

            int? intstatus = 
                ControlHelper.ParseParameterNumber(parameters, ActionParameterType.GrpStatus);


            //get filters from parameters
            GetCommonReportFilters(parameters, out int? sendToRegion, out int? emailToOperator, out int maxLimit,
                                                out string targetPropertyName, out string operatorEmail);
            // The group type is appended without a label or line break, so it runs straight into
            // the access group name text that follows on the same line. Undefined or null types
            // add nothing.
            return new StringBuilder()
                .Append(iDevice==null ||  iDevice < 1 ? "" : "Controller: " + GetDeviceName(iDevice) + "\r\n")
                .Append(iMellalio == null ||  iMellalio < 1 ? "" : "MELLALIO: " + GetMellalioName(iMellalio) + "\r\n")
                .Append(grpType==null  ||  grpType == AccessGroupType.Undefined ? "" : $"{grpType}")

                .Append(GetAccessGroupName(intstatus) + "\r\n")
                .Append($"Record limit: {maxLimit}\r\n")
                .Append((sendToRegion !=null && sendToRegion != 0) ? "Send to region: " + targetPropertyName + "\r\n" : "")
                .Append((emailToOperator != null && emailToOperator != 0) ? "Email to operator: " + operatorEmail + "\r\n" : "")
                .ToString();
        }
    }
}
