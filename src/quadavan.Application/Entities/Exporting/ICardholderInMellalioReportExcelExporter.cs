using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting;

/// <summary>
/// Exports the given cardholder-in-MELLALIO records into one file.
/// </summary>
public interface ICardholderInMellalioReportExcelExporter
{
    Task<FileDto> ExportToFile(List<CardholdersInMellalio> records);
}
