/*
 * Contract for turning one all-cardholders access report into a single FileDto.
 */
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting;

public interface IAllCardholdersAccessReportExcelExporter
{
    Task<FileDto> ExportToFile(AllCardholdersAccessReport report);
}
