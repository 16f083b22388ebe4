/*
 * Declares export of a list of RegionDto items to a file returned as a FileDto.
 */
using quadavan.Dto;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IRegionsExcelExporter
    {
        Task<FileDto> ExportToFile(List<RegionDto> sites);
    }
}
