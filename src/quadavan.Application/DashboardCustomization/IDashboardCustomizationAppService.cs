using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.DashboardCustomization.Dto;

namespace quadavan.DashboardCustomization
{
    /// <summary>
    /// The current user's dashboard layout, as DashboardAppService reads and edits it.
    /// </summary>
    public interface IDashboardCustomizationAppService : IApplicationService
    {
        Task<Dashboard> GetUserDashboard(GetDashboardInput input);

        Task RemoveWidget(int instanceId, string widgetId);
    }
}
