using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public partial class WmsApisAppService
    {
        /// <summary>
        /// The regions the API list may show: the operator's regions, narrowed to the asked ones when a
        /// region filter is given.
        /// </summary>
        private async Task<List<int>> GetRegionsFilteredByAccess(List<int> regionIdsFilter)
        {
            var allowed = await _servicePermissionManager.GetAllowedRegionIds(AbpSession);
            return regionIdsFilter is { Count: > 0 } ? allowed.Intersect(regionIdsFilter).ToList() : allowed;
        }

        /// <summary>Whether the user's list selection is in select-all mode (the 0 marker).</summary>
        private async Task<bool> CheckAllSelected()
        {
            return (await _listAppService.GetSelectedList()).Contains(0);
        }
    }
}
