using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting
{
    public interface IMellalioSummaryReportExcelExporter
    {
        /// <summary>
        /// Exports the given MELLALIO summary rows as one FileDto.
        /// </summary>
        public Task<FileDto> ExportToFile(List<MELLALIOSummary> records);
    }
}
