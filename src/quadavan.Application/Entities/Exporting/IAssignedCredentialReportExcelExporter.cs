/*
 * Contract that turns a list of credential view records into one exported FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface IAssignedCredentialReportExcelExporter
{
    Task<FileDto> ExportToFile(List<CredentialForViewDto> records);
}
