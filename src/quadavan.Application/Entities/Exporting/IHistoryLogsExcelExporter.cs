/*
 * Contract for exporting a list of history log view records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface IHistoryLogsExcelExporter
{
    Task<FileDto> ExportToFile(List<GetHistoryLogForViewDto> HistoryLogs);
}
