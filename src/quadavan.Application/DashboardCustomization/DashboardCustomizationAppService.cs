using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using quadavan.DashboardCustomization.Dto;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.DashboardCustomization
{
    /// <summary>
    /// A user's dashboard is made of the widgets the user has placed, which DashboardAppService keeps as
    /// DashboardWidget device rows (ParentId the user, Name the widget id, Address the instance; no
    /// Address is instance 0). All of them sit on one page of the requested dashboard.
    /// </summary>
    [AbpAuthorize]
    public class DashboardCustomizationAppService : quadavanAppServiceBase, IDashboardCustomizationAppService
    {
        private readonly IRepository<Device> _deviceRepository;

        public DashboardCustomizationAppService(IRepository<Device> deviceRepository)
        {
            _deviceRepository = deviceRepository;
        }

        public async Task<Dashboard> GetUserDashboard(GetDashboardInput input)
        {
            var userId = AbpSession.UserId;
            var widgets = await _deviceRepository.GetAll()
                .Where(x => x.Type == DeviceType.DashboardWidget && x.ParentId == userId)
                .OrderBy(x => x.Id)
                .Select(x => new Widget { WidgetId = x.Name, InstanceId = x.Address ?? 0 })
                .ToListAsync();

            var dashboard = new Dashboard { DashboardName = input.DashboardName };
            dashboard.Pages.Add(new Page { Name = input.DashboardName, Widgets = widgets });
            return dashboard;
        }

        public async Task RemoveWidget(int instanceId, string widgetId)
        {
            var userId = AbpSession.UserId;
            await _deviceRepository.DeleteAsync(x => x.Type == DeviceType.DashboardWidget
                && x.ParentId == userId
                && (x.Address == null && instanceId == 0 || x.Address == instanceId)
                && x.Name == widgetId);
        }
    }
}
