using System.Collections.Generic;

namespace quadavan.Entities
{
    public partial class WmsAlarmResponsesAppService
    {
        private List<int> _allowedRegionIds;

        /// <summary>
        /// Whether the signed-in operator may see an alarm response of the given region: one without a region
        /// is everyone's; otherwise its region must be one of the operator's regions.
        /// </summary>
        private bool GetRegionPermission(int? regionId)
        {
            if (regionId == null)
            {
                return true;
            }

            _allowedRegionIds ??= _servicePermissionManager.GetAllowedRegionIds(AbpSession).GetAwaiter().GetResult();
            return _allowedRegionIds.Contains(regionId.Value);
        }
    }
}
