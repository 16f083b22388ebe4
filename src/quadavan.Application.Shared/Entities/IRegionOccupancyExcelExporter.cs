/*
 * Declares export of region occupancy data to a file.
 */
using Abp.Dependency;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IRegionOccupancyExcelExporter
    {
        /// <summary>
        /// The two overloads differ only by list element type; the argument's type selects which
        /// one is called.
        /// </summary>
        Task<FileDto> ExportToFile(List<RegionOccupancyDto> regionOccupancies);
        Task<FileDto> ExportToFile(List<RegionOccupancyReportDto> regionOccupancies);
    }
}
