/*
 * Declares one asynchronous contract that packs a list of credential view rows into a single
 * FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting
{
    public interface IAssignedCredentialReportExcelExporter
    {
        public Task<FileDto> ExportToFile(List<CredentialForViewDto> records);
    }
}
