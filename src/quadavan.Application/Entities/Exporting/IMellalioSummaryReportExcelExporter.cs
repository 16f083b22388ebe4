using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

/// <summary>
/// Exports the given MELLALIO summary rows into one file.
/// </summary>
public interface IMellalioSummaryReportExcelExporter
{
    Task<FileDto> ExportToFile(List<MELLALIOSummary> records);
}
