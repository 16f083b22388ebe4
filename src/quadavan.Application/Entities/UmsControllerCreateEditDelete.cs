/*
 * Sets or clears a child device's ParentId and saves the child through the device repository.
 * WmsTimezonesAppService builds a new helper over its own device repository on each read of the
 * property.
 */
using System.Threading.Tasks;
using Abp.Domain.Repositories;

namespace quadavan.Entities
{
    /// <summary>
    /// Links a child device (a holiday) to its parent device (a time zone) and back, through the child's parent.
    /// </summary>
    public class UmsControllerCreateEditDelete
    {
        private readonly IRepository<Device> _deviceRepository;

        public UmsControllerCreateEditDelete(IRepository<Device> deviceRepository)
        {
            _deviceRepository = deviceRepository;
        }

        public async Task LinkUmsChildToParent(Device child, int parentId)
        {
            // Any existing parent is overwritten without a check.
            child.ParentId = parentId;
            await _deviceRepository.UpdateAsync(child);
        }

        public async Task UnlinkUmsChildFromParent(Device child, int parentId)
        {
            // A child linked to another parent, or to none, is left unchanged and is not saved.
            if (child.ParentId == parentId)
            {
                child.ParentId = null;
                await _deviceRepository.UpdateAsync(child);
            }
        }
    }

    public partial class WmsTimezonesAppService
    {
        /// <summary>
        /// A new instance on every read; it holds only the repository, so calls share no state.
        /// </summary>
        private UmsControllerCreateEditDelete _umsControllerCreateEditDelete => new UmsControllerCreateEditDelete(_deviceRepository);
    }
}
