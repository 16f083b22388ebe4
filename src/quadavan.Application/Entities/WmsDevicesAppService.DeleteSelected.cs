using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// Deletes the devices the user has selected in the listing (of the type the selection was made
        /// for), one at a time through Delete, so each gets the same checks and unlinking as a single delete.
        /// </summary>
        public virtual async Task DeleteSelectedItems()
        {
            await PrepareSelectedList(await GetSelectionType());
            foreach (var id in _selectedList.Where(id => id > 0).ToList())
            {
                await Delete(new EntityDto(id));
            }
        }
    }
}
