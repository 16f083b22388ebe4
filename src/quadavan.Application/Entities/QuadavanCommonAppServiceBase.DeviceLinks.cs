using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    /// <summary>
    /// The ICommonDeviceAppService calls: how many devices of a service's type a controller has,
    /// and what is linked to one. The group services (alarm, area, door, floor groups) override
    /// them for their device type; like GetNextAvailableNumber, the base has no device type to
    /// answer for and is hidden from the API.
    /// </summary>
    public abstract partial class quadavanCommonAppServiceBase
    {
        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual Task<UmsDeviceCountDto> GetDeviceCount(int controllerId)
        {
            // This will be implemented in a derived class
            return null;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual Task<UmsDeviceLinkedDto> GetDeviceLinked(int id)
        {
            // This will be implemented in a derived class
            return null;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual Task<UmsDeviceLinkedDto> GetDeviceLinkedByAddress(UmsDeviceLinkedInput input)
        {
            // This will be implemented in a derived class
            return null;
        }
    }
}
