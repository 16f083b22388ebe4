/*
 * Declares one asynchronous contract that turns CardholderDeviceAccess rows, qualified through the
 * Services namespace, into a single FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting
{
    public interface ICardholderDeviceAccessReportExcelExporter
    {
        Task<FileDto> ExportToFile(List<Services.CardholderDeviceAccess> records);
    }
}
