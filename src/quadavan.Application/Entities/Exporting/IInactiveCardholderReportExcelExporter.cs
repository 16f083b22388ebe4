/*
 * Contract for exporting a list of inactive cardholder records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting;

public interface IInactiveCardholderReportExcelExporter
{
    Task<FileDto> ExportToFile(List<InactiveCardholder> records);
}
