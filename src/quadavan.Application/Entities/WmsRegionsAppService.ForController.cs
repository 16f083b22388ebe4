using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsRegionsAppService
    {
        /// <summary>
        /// The devices mapped to one of the current operator's regions (GetForController narrows the available
        /// devices to them when the operator lacks full access).
        /// </summary>
        private async Task<HashSet<int>> GetUserDevicesIds()
        {
            var regionIds = await GetRegionIdsByOperatorAsync(AbpSession.UserId);
            var deviceIds = await _regionMapRepository.GetAll()
                .Where(m => m.MapType == RegionMapType.Device && regionIds.Contains(m.RegionId))
                .Select(m => m.PrimaryId)
                .ToListAsync();
            return deviceIds.ToHashSet();
        }
    }

    /// <summary>
    /// The device filter of an operator's permission: with full access every device, otherwise the devices of no
    /// region or of one of the operator's regions (the pages named are guarded by the caller's authorization).
    /// </summary>
    internal static class UserPermissionInfoFilters
    {
        public static Expression<Func<Device, bool>> getFilter(this UserPermissionInfo userPermissionInfo, List<string> pageNames)
        {
            var regionIds = userPermissionInfo.RegionIds ?? new List<int>();
            return d => userPermissionInfo.FullAccess || d.RegionId == null || regionIds.Contains(d.RegionId.Value);
        }
    }

    /// <summary>
    /// One device of a region's device list (GetForController).
    /// </summary>
    public class DeviceSync
    {
        public string SerialNo { get; set; }
        public int DeviceId { get; set; }
        public DateTime? LastTransaction { get; set; }
        public Region Region { get; set; }
        public bool hasExecution { get; set; }
        public DeviceType DeviceType { get; set; }
        public string DeviceName { get; set; }
        public int DeviceSerial => DeviceId;
    }
}
