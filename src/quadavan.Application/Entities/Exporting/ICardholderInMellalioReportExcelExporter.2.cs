using System.Threading.Tasks;
using quadavan.Dto;
using System.Collections.Generic;
using quadavan.Services;

namespace quadavan.Entities.Exporting
{
    public interface ICardholderInMellalioReportExcelExporter
    {
        /// <summary>
        /// Exports the given cardholders-in-MELLALIO rows as one FileDto.
        /// </summary>
        Task<FileDto> ExportToFile(List<CardholdersInMellalio> records);
    }
}
