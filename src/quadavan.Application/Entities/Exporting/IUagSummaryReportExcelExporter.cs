/*
 * Contract for exporting a list of UAG summary rows into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface IUagSummaryReportExcelExporter
{
    Task<FileDto> ExportToFile(List<UAGSummary> records);
}
