/*
 * Declares history log queries: paged listing, Excel export returned as a FileDto, per-cardholder
 * activity and region events, and a dashboard history page.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.Entities.HistoryLogs.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IHistoryLogsAppService : IApplicationService
    {
        /// <summary>
        /// The bool is passed beside the input, so each caller decides whether the input's maximum
        /// result count is strictly applied.
        /// </summary>
        Task<PagedResultDto<GetHistoryLogForViewDto>> GetAll(GetAllHistoryLogsInput input, bool strictMaxResultCount);

        Task<FileDto> GetHistoryLogsToExcel(GetAllHistoryLogsForExcelInput input);

        /// <summary>
        /// Both cardholder queries take a bare integer cardholder id.
        /// </summary>
        Task<IList<CardholderEventDto>> GetCardholderActivityEvents(int cardholderId);
        Task<IList<CardholderRegionDto>> GetCardholderRegionEvents(int cardholderId);
        Task<PagedResultDto<GetHistoryLogForViewDto>> GetDashboardHistory(GetAllCommonsInput input);
    }
}
