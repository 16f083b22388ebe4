/*
 * Declares dashboard operations: a summary per widget name, widget parameter storage and
 * retrieval, operator settings, and widget removal.
 */
using Abp.Application.Services;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IDashboardAppService : IApplicationService
    {
        Task<DashboardSummaryDto> GetDashboardSummary(string widgetName);
        Task SetWidgetParamters(WidgetParamsDto widgetParamsInputDto);
        Task<WidgetParamsDto> GetWidgetParameters(GetWidgeInput input);
        Task<OperatorSetttingsDto> GetOperatorSettings();
        Task SetOperatorSettings(OperatorSetttingsDto input);
        /// <summary>
        /// A widget is identified by four values together, and the outcome comes back as an
        /// ApiResponse rather than a bare Task.
        /// </summary>
        Task<ApiResponse> DeleteWidget(string widgetId, int instanceId, string widgetName, string pageName);
    }
}
