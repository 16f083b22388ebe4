/*
 * Declares region occupancy operations: a cardholder count per region, an occupancy reset,
 * single-item deletion and an Excel export.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.Entities.Common;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IWmsRegionOccupancyAppService : IApplicationService
    {
        /// <summary>
        /// Both this and ResetRegionOccupancy take a bare integer region id.
        /// </summary>
        Task<int> GetCardholdersInRegionCount(int regionId);
        Task ResetRegionOccupancy(int regionId);
        Task DeleteSingleItem(EntityDto input);
        Task<FileDto> GetRegionOccupancyToExcel(ListCommonInput input);
    }
}
