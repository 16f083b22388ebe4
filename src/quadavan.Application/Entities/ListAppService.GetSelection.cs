using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The current user's selection of a list of one device type, as WmsSitesAppService reads it.
    /// </summary>
    public class ListSelectionState
    {
        public bool AllSelected { get; set; }

        /// <summary>
        /// The selected ids, or in select-all mode the ids taken out of it.
        /// </summary>
        public List<int> SelectedIds { get; set; }
    }

    public partial interface IListAppService
    {
        Task<ListSelectionState> GetSelection(DeviceType deviceType);
    }

    public partial class ListAppService
    {
        public async Task<ListSelectionState> GetSelection(DeviceType deviceType)
        {
            var userId = (int)GetCurrentUser().Id;
            return new ListSelectionState
            {
                AllSelected = await IsAllSelected(userId, deviceType),
                SelectedIds = GetSelectedIds(userId, deviceType)
            };
        }
    }
}
