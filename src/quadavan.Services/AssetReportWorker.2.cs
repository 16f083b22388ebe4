/*
 * Builds the asset report. Run takes the Operator parameter as the generator name. When the
 * ServiceOverdue parameter is "1", Run sets the NextServiceDue parameter to the current UTC time,
 * adding that parameter if it is absent. It then fetches asset records with the adjusted list and
 * passes them, with the AssetReport.dlex template, to the inherited Run overload. GetFilters turns
 * the same parameters into labelled, CRLF-terminated lines of text. Run changes the caller's list
 * in place, so anything that reads the list afterwards sees the injected date.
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
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using quadavan.Storage;

namespace quadavan.Services
{
    [Report(ReportType.AssetReport)]
    class AssetReportWorker : ReportWorkerBase
    {
        public AssetReportWorker(ILogger logger,
        ILocalizationSource localizationSource,
        ITempFileCacheManager tempFileCacheManager,
        IReportService reportService,
        ILordavoUserEmailer userEmailer) : base(logger, localizationSource, tempFileCacheManager, reportService, userEmailer)
        {
        }

        public override async Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo)
        {
            try
            {
                _reportGeneratorName = ControlHelper.ParseParameter(parameters, ActionParameterType.Operator);
                // Only the exact string "1" turns this on. Any other value, or a missing
                // parameter, leaves NextServiceDue as the caller supplied it.
                if (ControlHelper.ParseParameter(parameters, ActionParameterType.ServiceOverdue) == "1")
                {
                    ActionParameter actionParameter = parameters.FirstOrDefault((ActionParameter x) => x.ActionParameterType == ActionParameterType.NextServiceDue);
                    // The timestamp is UTC with a trailing Z and whole seconds, with no fractional
                    // part. It is the same text whether the parameter is added or overwritten.
                    string value = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    if (actionParameter == null)
                    {
                        actionParameter = new ActionParameter
                        {
                            ActionParameterType = ActionParameterType.NextServiceDue,
                            Value = value
                        };
                        // This adds to the caller's own list. If that list is fixed-size, Add
                        // throws and the catch below logs the exception.
                        parameters.Add(actionParameter);
                    }
                    else
                    {
                        // Any value the user chose is replaced. Only the first matching entry is
                        // changed, because FirstOrDefault found it.
                        actionParameter.Value = value;
                    }
                }
                List<AssetReportDto> records = await _reportService.GetAssetRecords(parameters);
                await Run(parameters, reportType, GetResourcePath(@"AssetReport.dlex"), records, extraInfo);
            }
            catch (Exception ex)
            {
                // Exceptions from parameter handling, record fetching or rendering are logged at
                // information level and are not rethrown, so the awaiting caller completes
                // normally.
                _logger.LogInformation($"{this} !!!!! Run(), {ex.Message}, {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Each optional filter adds its labelled line only when it has a value. The record limit
        /// line is always written. Region and operator lines appear only when
        /// GetCommonReportFilters returns ids for them.
        /// </summary>
        protected override string GetFilters(IList<ActionParameter> parameters)
        {
            // Both dates are optional. They are shown as day/month/year through
            // ConvertToLocalTime, which also receives the parameters.
            DateTime? dateTime = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.LastServiced, true);
            DateTime? dateTime2 = ControlHelper.ParseParameterDateTime(parameters, ActionParameterType.NextServiceDue, true);
            string text = ControlHelper.ParseParameter(parameters, ActionParameterType.AssetType);
            string text2 = ControlHelper.ParseParameter(parameters, ActionParameterType.Manufacturer);
            string text3 = ControlHelper.ParseParameter(parameters, ActionParameterType.ModelPartNumber);
            string text4 = ControlHelper.ParseParameter(parameters, ActionParameterType.Description);
            string text5 = ControlHelper.ParseParameter(parameters, ActionParameterType.InstalledBy);
            GetCommonReportFilters(parameters, out var regionId, out var operatorId, out var outputLimit, out var regionName, out var operatorName);
            StringBuilder stringBuilder = new StringBuilder();
            // Example: with only Manufacturer "M1" set, a limit of 500 and no region or operator,
            // the result is "Manufacturer: M1\r\nRecord limit: 500\r\n".
            stringBuilder.Append(dateTime.HasValue ? ("Last serviced: " + ConvertToLocalTime(dateTime.Value, parameters, "dd/MM/yyyy") + "\r\n") : "").Append(dateTime2.HasValue ? ("Next service due: " + ConvertToLocalTime(dateTime2.Value, parameters, "dd/MM/yyyy") + "\r\n") : "").Append(string.IsNullOrEmpty(text) ? "" : ("Asset type: " + text + "\r\n")).Append(string.IsNullOrEmpty(text2) ? "" : ("Manufacturer: " + text2 + "\r\n")).Append(string.IsNullOrEmpty(text3) ? "" : ("Model / part number: " + text3 + "\r\n")).Append(string.IsNullOrEmpty(text4) ? "" : ("Description: " + text4 + "\r\n")).Append(string.IsNullOrEmpty(text5) ? "" : ("Installed by: " + text5 + "\r\n"))
                .Append($"Record limit: {outputLimit}\r\n")
                .Append(!regionId.HasValue ? "" : ("Send to region: " + regionName + "\r\n"))
                .Append(!operatorId.HasValue ? "" : ("Email to operator: " + operatorName + "\r\n"));
            return stringBuilder.ToString();
        }
    }
}
