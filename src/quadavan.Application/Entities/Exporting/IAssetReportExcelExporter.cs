/*
 * Contract for writing a list of asset report rows into a single FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface IAssetReportExcelExporter
{
    Task<FileDto> ExportToFile(List<AssetReportDto> records);
}
