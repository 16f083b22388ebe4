/*
 * Declares one asynchronous contract that turns a list of UAGSummary rows into a single FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting
{
    public interface IUagSummaryReportExcelExporter
    {
        public Task<FileDto> ExportToFile(List<UAGSummary> records);
    }
}
