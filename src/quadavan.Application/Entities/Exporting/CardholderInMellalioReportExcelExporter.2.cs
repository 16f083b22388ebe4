/*
 * Produces an Excel report of the cardholders listed under each MELLALIO of each controller,
 * returned as a FileDto. The session user's region ids are reduced to one region through the
 * regions service. A UserReportDownloaded event carrying that region and the report and file names
 * is raised next. Only then are the nested records walked and the rows passed to
 * CreateExcelPackageAsync.
 */
using System;
using System.Collections.Generic;
using quadavan.Services;

using System.Threading.Tasks;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;



using Newtonsoft.Json;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Entities.Dtos;
using quadavan.Dto;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Exporting
{
    /// <summary>
    /// Writes one row per controller, MELLALIO and cardholder combination.
    /// </summary>
    public class CardholderInMellalioReportExcelExporter : MiniExcelExcelExporterBase, ICardholderInMellalioReportExcelExporter
	{
		private readonly IAbpSession _abpSession;
        private readonly IWmsRegionsAppService _regionsAppService;

        public CardholderInMellalioReportExcelExporter(
			IAbpSession abpSession, IWmsRegionsAppService regionsAppService, ITempFileCacheManager tempFileCacheManager) :
			base(tempFileCacheManager)
		{
			_abpSession = abpSession;
            _regionsAppService = regionsAppService;

        }

        public async Task<FileDto> ExportToFile(List<CardholdersInMellalio> records)
        {
            var reportName = L(ReportType.CardholderInMellalio.ToString());
            var fileName = "CardholderInMellalioReport.xlsx";
            // UserId.Value throws when the session has no user, so a signed-in caller is required.
            var regionsForOperator = await _regionsAppService.GetRegionIdsByOperatorAsync(_abpSession.UserId.Value);
            var region = await _regionsAppService.GetInternalGeneratedRegionAsync(regionsForOperator);

            // Awaited before rows are built: if this throws, no file is made, and if row building
            // throws, the event stays raised.
            await EventServiceClient.RaiseOperatorEventAsync(EventCode.UserReportDownloaded, _abpSession.UserId.Value, reportName + " " + fileName, region);

            var result = new List<Dictionary<string, object>>();

            // A controller with an empty MellalioCardholders list adds no rows either.
            foreach (var record in records)
            {
                // A MELLALIO with no cardholders produces no row and so is absent from the file. Two
                // CAGs holding 4 and 0 cardholders give 4 rows.
                foreach (var mellalioCardholder in record.MellalioCardholders)
                {
                    foreach (var cardholder in mellalioCardholder.Cardholders)
                    {
                        // Controller and MELLALIO names repeat on every row. Indexer assignment
                        // means equal header texts from L would overwrite instead of throwing.
                        result.Add(new Dictionary<string, object>
                        {
                            [L("Controller")] = record.ControllerName,
                            [L("Mellalio")] = mellalioCardholder.MellalioName,
                            [L("CardHolder")] = cardholder.CardholderName,
                        });
                    }
                }
            }
            var dt = await CreateExcelPackageAsync(fileName, result);

            return dt;
        }
    }
}
