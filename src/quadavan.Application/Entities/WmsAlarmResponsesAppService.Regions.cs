using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial class WmsAlarmResponsesAppService
    {
        /// <summary>
        /// Whether the signed-in operator may see an alarm response, as a condition the list query runs
        /// in the database: one without a region is everyone's; otherwise its region must be one of the
        /// operator's regions.
        /// </summary>
        private async Task<Expression<Func<AlarmResponseForViewDto, bool>>> GetRegionPermission()
        {
            var allowedRegionIds = await _servicePermissionManager.GetAllowedRegionIds(AbpSession);
            return ns => ns.AlarmResponse.RegionId == null || allowedRegionIds.Contains(ns.AlarmResponse.RegionId.Value);
        }
    }
}
