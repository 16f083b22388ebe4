using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Threading;
using quadavan.Entities.Common;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService
    {
        /// <summary>Whether the current user's view is limited to the regions given to them (no full access).</summary>
        private bool IsPBACEnabled =>
            !AsyncHelper.RunSync(() => _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id)).FullAccess;

        /// <summary>
        /// Fills the region ids (the chosen regions and their sub-regions) and the controller ids that
        /// the logger and reader lists are narrowed to.
        /// </summary>
        private async Task SetListCommonInput(ListCommonInput input, List<int> regionIds, List<int> controllerIds)
        {
            foreach (var regionId in input.RegionIds ?? new List<int>())
            {
                regionIds.Add(regionId);
                regionIds.AddRange(await _servicePermissionManager.GetSubRegionsAsync(regionId, true));
            }

            controllerIds.AddRange(input.ControllerIds ?? new List<int>());
        }
    }
}
