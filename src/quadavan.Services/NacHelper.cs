using System.Linq;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// Helper class for NAC device operations.
    /// Thread-safe for concurrent access from multiple controllers.
    /// </summary>
    public class NacHelper
    {
        /// <summary>
        /// The lock is static, so calls are serialized only within this process and across all
        /// controllers, not per controller.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Gets the appropriate DGP number for NAC device.
        /// This method is thread-safe and can be called concurrently from multiple controllers.
        /// </summary>
        /// <param name="doorNo">The door number</param>
        /// <param name="controllerId">The controller ID</param>
        /// <returns>The DGP number to use</returns>
        public static int GetDgpNumberForNac(int doorNo, int controllerId)
        {
            lock (_lock)
            {
                int dgpNo = TcUtility.CalculateDgpNo(doorNo);
                
                using (var context = quadavanServiceDbContext.CreateDbContext())
                {
                    // AsEnumerable makes the query run when Any enumerates it, inside the
                    // context's using block, so UidHelper.GetDeviceNumber is applied in memory
                    // rather than translated to SQL.
                    var deviceUids = context.Devices
                        .Where(x => 
                            x.Type >= DeviceType.Aco && x.Type <= DeviceType.PerpheralController &&
                            x.ParentId == controllerId && 
                            !x.IsDeleted)
                        .Select(x => x.DeviceUid)
                        .AsEnumerable();

                    // Step down one number when no device under the controller uses it
                    if (!deviceUids.Any(uid => dgpNo == UidHelper.GetDeviceNumber(uid)) && dgpNo > 1)
                    {
                        // The dgpNo > 1 check means a computed number of 1 or less is returned
                        // unchanged.
                        dgpNo--;
                    }
                }
                
                return dgpNo;
            }
        }

        /// <summary>
        /// Gets the appropriate DGP number for NAC device using device UID.
        /// </summary>
        /// <param name="doorNo">The door number</param>
        /// <param name="deviceUid">The device UID</param>
        /// <returns>The DGP number to use</returns>
        public static int GetDgpNumberForNac(int doorNo, string deviceUid)
        {
            // The device UID stands in only for its controller ID; the result is the same as
            // calling the overload with that ID.
            int controllerId = UidHelper.GetControllerId(deviceUid);
            return GetDgpNumberForNac(doorNo, controllerId);
        }
    }
}
