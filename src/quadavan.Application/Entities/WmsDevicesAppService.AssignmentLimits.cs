using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// True while the controller still has a free record number between deviceRangeMin and
        /// deviceRangeMax for devices of this type (the links that hold them on the controller).
        /// </summary>
        protected Task<bool> CheckAssignmentLimit(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            return IsV8LiftDeviceRangeAvailableAsync(controllerId, deviceType, deviceRangeMin, deviceRangeMax);
        }

        /// <summary>
        /// The timezone table of a controller is numbered the same way as the other record tables.
        /// </summary>
        protected Task<bool> CheckTimezoneAssignmentLimit(int controllerId, DeviceType deviceType, int deviceRangeMin, int deviceRangeMax)
        {
            return IsV8LiftDeviceRangeAvailableAsync(controllerId, deviceType, deviceRangeMin, deviceRangeMax);
        }
    }
}
