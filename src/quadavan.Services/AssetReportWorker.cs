/*
 * Builds the asset report. Run stores the Firstname parameter as the generator name. When
 * IsHousehold is "1", it first sets the NextServiceDue parameter to the current UTC time, adding
 * the parameter if it is absent. It then fetches the asset records and renders them with
 * AssetReport.dlex through the base Run. Exceptions from any of these steps are caught and logged,
 * so the returned task still completes normally. GetFilters writes one line for each date or text
 * filter that is set, followed by the common filters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using quadavan.Authorization.Users;
using quadavan.Configurations;
using quadavan.Dtos;
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using quadavan.RestHelper;
using quadavan.Services;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using Abp.Localization.Sources;
using System;

namespace quadavan.Services
{
    [Report(ReportType.Asset)]
    internal class AssetReportWorker : ReportWorkerBase
    {
        public AssetReportWorker(ILogger logger, ILocalizationSource localizationSource, ITempFileCacheManager tempFileCacheManager, quadavan.Services.IReportService reportService, ILordavoUserEmailer userEmailer)
            : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        { }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            try
            {
                _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Firstname);

                // This is an exact string comparison, so only "1" triggers the override; null,
                // "true" or any other value leaves the parameters unchanged.
                if (ControlHelper.ParseParameter(parameters, ActionParameterType.IsHousehold) == "1")
                {
                    var dateParam = parameters.FirstOrDefault(x => x.ActionParameterType == ActionParameterType.NextServiceDue);
                    //If no next service due  parameter was provided replace it with current date and use it as everything prior to that
                    string nowStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    // The format writes UTC time with a literal Z suffix and no fractional
                    // seconds.
                    if (dateParam == null)
                    {
                        dateParam = new ActionParameter
                        {
                            ActionParameterType = ActionParameterType.NextServiceDue,
                            Value = nowStr,
                        };
                        // This adds to the caller's own list, so the new parameter stays in it
                        // after Run returns.
                        parameters.Add(dateParam);
                    }
                    else
                    {
                        // When the household flag is set, any date the user supplied is replaced
                        // by the current time rather than kept.
                        dateParam.Value = nowStr;
                    }
                }

                var records = await _reportService.GetAssetRecords(parameters);
                await Run(parameters, reportType, GetResourcePath("AssetReport.dlex"), records, extraInfo);
            }
            catch (Exception ex)
            {
                // The exception is logged at information level with its message and stack trace
                // and is not rethrown. The caller therefore cannot tell a failed run from a
                // successful one.
                _logger.LogInformation($"{this} !!!!! Run(), {ex.Message}, {ex.StackTrace}");
            }
        }

        protected override string GetFilters(IList<ActionParameter> parameters)
		{
			DateTime? lastService =
				ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.DateOfLastService, true);
			DateTime? nextServiceDue =
				ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.NextServiceDue, true);
			var assetType = ControlHelper.ParseParameter(parameters, ActionParameterType.AssetType);
			var manufacturer = ControlHelper.ParseParameter(parameters, ActionParameterType.Manufacturer);
			var model = ControlHelper.ParseParameter(parameters, ActionParameterType.Model);
			var description = ControlHelper.ParseParameter(parameters, ActionParameterType.Description);
			var installedBy = ControlHelper.ParseParameter(parameters, ActionParameterType.InstalledBy);
			GetCommonReportFilters(parameters, out int? sendToRegion, out int? emailToOperator, out int maxLimit,
                                                out string targetPropertyName, out string operatorEmail);
            // Each optional line appears only when its value is set, meaning a non-null date or a
            // non-empty string. Dates go through ConvertToLocalTime with the dd/MM/yyyy format,
            // and the record limit line is always written.
            return new StringBuilder()
                .Append(lastService.HasValue ? "Last serviced: " + ConvertToLocalTime(lastService.Value, parameters, "dd/MM/yyyy") + "\r\n" : "")
                .Append(nextServiceDue.HasValue ? "Next service due: " + ConvertToLocalTime(nextServiceDue.Value, parameters, "dd/MM/yyyy") + "\r\n" : "")
                .Append(string.IsNullOrEmpty(assetType) ? "" : "Asset type: " + assetType + "\r\n")
                .Append(string.IsNullOrEmpty(manufacturer) ? "" : "Manufacturer: " + manufacturer + "\r\n")
                .Append(string.IsNullOrEmpty(model) ? "" : "Model / part number: " + model + "\r\n")
                .Append(string.IsNullOrEmpty(description) ? "" : "Description: " + description + "\r\n")
                .Append(string.IsNullOrEmpty(installedBy) ? "" : "Installed by: " + installedBy + "\r\n")
                .Append($"Record limit: {maxLimit}\r\n")
                .Append((sendToRegion != null && sendToRegion != 0) ? "Send to region: " + targetPropertyName + "\r\n" : "")
                .Append((emailToOperator != null && emailToOperator != 0) ? "Email to operator: " + operatorEmail + "\r\n" : "")
                .ToString();
		}
    }
}
