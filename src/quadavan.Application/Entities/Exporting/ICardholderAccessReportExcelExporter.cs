/*
 * Contract for exporting a list of cardholder access records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting;

public interface ICardholderAccessReportExcelExporter
{
    Task<FileDto> ExportToFile(List<CardholderAccess> records);
}
