/*
 * Contract for exporting a list of cardholder-per-device access records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting;

public interface ICardholderDeviceAccessReportExcelExporter
{
    Task<FileDto> ExportToFile(List<CardholderDeviceAccess> records);
}
