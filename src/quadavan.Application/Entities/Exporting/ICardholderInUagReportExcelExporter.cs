/*
 * Contract for exporting a list of cardholders-in-UAG records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting;

public interface ICardholderInUagReportExcelExporter
{
    Task<FileDto> ExportToFile(List<CardholdersInUag> records);
}
