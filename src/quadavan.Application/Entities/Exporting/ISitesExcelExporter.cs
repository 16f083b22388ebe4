/*
 * Contract for exporting a list of site view records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface ISitesExcelExporter
{
    Task<FileDto> ExportToFile(List<GetSiteForViewDto> sites);
}
