using System.Linq;
using System.Threading.Tasks;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    /// <summary>
    /// The action list (GetAll, SelectAll and the selection) of an automation.
    /// </summary>
    public partial class WmsAutomationActionsAppService
    {
        /// <summary>
        /// The actions of input.AutomationId (all automations when it is null) with the name of the
        /// device each one controls and whether the operator selected it; a filter matches the
        /// device name or uid.
        /// </summary>
        private async Task<IQueryable<Record>> GetAllQuery(GetAutomationTrigger input)
        {
            await InitRegionFilterAndSelection();
            var selectedList = _selectedList;
            var allSelected = _allSelected;

            var query = from action in _automationActionRepository.GetAll()
                            .WhereIf(input.AutomationId != null, a => a.AutomationId == input.AutomationId)
                        join device in _deviceRepository.GetAll() on action.DeviceUid equals device.DeviceUid into devices
                        from device in devices.DefaultIfEmpty()
                        select new Record
                        {
                            Id = action.Id,
                            AutomationId = action.AutomationId,
                            DeviceUid = action.DeviceUid,
                            DeviceName = device == null ? null : device.Name,
                            ControlCommand = action.ControlCommand,
                            ExtraParameters = action.ExtraParameters,
                            Selected = allSelected ? !selectedList.Contains(action.Id) : selectedList.Contains(action.Id)
                        };

            if (!string.IsNullOrWhiteSpace(input.Filter))
            {
                query = query.Where(r => (r.DeviceName != null && r.DeviceName.Contains(input.Filter))
                    || (r.DeviceUid != null && r.DeviceUid.Contains(input.Filter)));
            }

            return query;
        }
    }
}
