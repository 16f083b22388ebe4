/*
 * Writes cardholder rows to a CSV file whose columns are chosen per call by the Include flags on
 * the input. Each row becomes a dictionary holding only the selected columns in a fixed order,
 * with nulls replaced by empty strings. MiniExcel serializes the list into memory, and the bytes
 * are cached under the new FileDto's token. That FileDto is returned so the file can be fetched by
 * its token. No session, region or event is involved.
 */
using System.Collections.Generic;
using System.IO;
using quadavan.Entities.Dtos;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;

using System.Linq;
using System.Threading.Tasks;
using MiniExcelLibs;
using quadavan.DataExporting.Excel.MiniExcel;
using quadavan.Dto;
using quadavan.Storage;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Newtonsoft.Json;


namespace quadavan.Entities.Exporting
{
    public class CardHoldersCsvExporter : MiniExcelExcelExporterBase, ICardHoldersCsvExporter
    {
        /// <summary>
        /// The cache is kept here as well as passed to the base class, because this method stores
        /// the bytes itself.
        /// </summary>
        private readonly ITempFileCacheManager _tempFileCacheManager;

        public CardHoldersCsvExporter(
            ITempFileCacheManager tempFileCacheManager) :
            base(tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;
        }

        public async Task<FileDto> ExportToFile(List<CardHolderCsvRowDto> rows, ExportCardHoldersToCsvInput input)
        {
            var fileName = "CardHolders.csv";
            var result = new List<Dictionary<string, object>>();
            foreach (var row in rows)
            {
                // With only IncludeLastName and IncludeEmail set, each record has the keys Last
                // Name and Email. With every flag off, each record is an empty dictionary.
                var record = new Dictionary<string, object>();
                if (input.IncludeLastName)
                {
                    record["Last Name"] = row.LastName ?? string.Empty;
                }

                if (input.IncludeFirstName)
                {
                    record["First Name"] = row.FirstName ?? string.Empty;
                }

                if (input.IncludeEmail)
                {
                    record["Email"] = row.Email ?? string.Empty;
                }

                if (input.IncludeEmployeeId)
                {
                    record["Employee ID"] = row.EmployeeId ?? string.Empty;
                }

                if (input.IncludeDepartment)
                {
                    record["Department"] = row.DepartmentName ?? string.Empty;
                }

                if (input.IncludeUag)
                {
                    record["UAG"] = row.UagName ?? string.Empty;
                }

                if (input.IncludeCustomFields)
                {
                    record["Custom Fields"] = row.CustomFields ?? string.Empty;
                }

                result.Add(record);
            }

            var file = new FileDto(fileName, "text/csv");

            using (var stream = new MemoryStream())
            {
                await stream.SaveAsAsync(result, excelType: ExcelType.CSV);
                // ToArray copies the bytes out before the stream is disposed at the end of the
                // using block.
                _tempFileCacheManager.SetFile(file.FileToken, stream.ToArray());
                return file;
            }
        }
    }
}
