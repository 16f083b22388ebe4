/*
 * Declares one asynchronous contract that turns a list of CardholdersInUag rows, taken from the
 * Services namespace, into one FileDto.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting
{
    public interface ICardholderInUagReportExcelExporter
    {
        Task<FileDto> ExportToFile(List<CardholdersInUag> records);
    }
}
