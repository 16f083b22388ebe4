using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// The lowest free address (from 1) of one device type under one controller; controller 0 means the
        /// top-level devices (no parent).
        /// </summary>
        public virtual async Task<int> GetNextAvailableDeviceNumber(int controllerId, DeviceType deviceType)
        {
            var taken = await _deviceRepository.GetAll()
                .Where(dev => dev.Type == deviceType && dev.Address != null)
                .Where(dev => controllerId == 0 ? (dev.ParentId == null || dev.ParentId == 0) : dev.ParentId == controllerId)
                .Select(dev => dev.Address.Value)
                .ToListAsync();

            var used = taken.ToHashSet();
            var next = 1;
            while (used.Contains(next))
            {
                next++;
            }
            return next;
        }
    }
}
