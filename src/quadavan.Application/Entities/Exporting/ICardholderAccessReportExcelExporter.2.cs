/*
 * Declares one asynchronous contract that turns a list of CardholderAccess rows, from the Services
 * namespace, into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting
{
    public interface ICardholderAccessReportExcelExporter
    {
        Task<FileDto> ExportToFile(List<CardholderAccess> records);
    }
}
