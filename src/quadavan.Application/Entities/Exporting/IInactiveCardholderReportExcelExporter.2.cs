/*
 * Declares one asynchronous contract that turns a list of InactiveCardholder rows, from the
 * Services namespace, into a single FileDto.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Services;

namespace quadavan.Entities.Exporting
{
    public interface IInactiveCardholderReportExcelExporter
    {
        Task<FileDto> ExportToFile(List<InactiveCardholder> records);
    }
}
