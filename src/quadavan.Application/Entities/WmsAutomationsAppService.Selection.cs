using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    /// <summary>
    /// The region and selection filters of the automation list (GetAllQuery).
    /// </summary>
    public partial class WmsAutomationsAppService
    {
        /// <summary>
        /// The regions the user may see, as GetAllQuery reads them: empty when the user sees all
        /// regions (full access); a user without regions gets only the null region.
        /// </summary>
        private async Task<List<int?>> GetFilterRegionIds()
        {
            var regionIds = await GetRegionIdsFilterAsync();
            if (regionIds == null)
            {
                return new List<int?>();
            }
            return regionIds.Count == 0 ? new List<int?> { null } : regionIds.Select(x => (int?)x).ToList();
        }

        /// <summary>
        /// The ids the list selection holds (the unselected ones when all are selected), or none
        /// when the list is not limited to the selection.
        /// </summary>
        private async Task<List<int>> GetAllSelectedAndUnselected(bool onlySelected)
        {
            if (!onlySelected)
            {
                return new List<int>();
            }
            return (await _listAppService.GetSelectedList()).Where(x => x != 0).ToList();
        }

        /// <summary>
        /// Whether the user selected all items of the list (the selection holds 0).
        /// </summary>
        private async Task<bool> IsAllItemsSelected()
        {
            return (await _listAppService.GetSelectedList()).Contains(0);
        }
    }
}
