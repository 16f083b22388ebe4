using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial interface IListAppService
    {
        Task<bool> IsAllSelected(int userId, DeviceType deviceType);

        List<int> GetSelectedIds(int userId, DeviceType deviceType);
    }

    public partial class ListAppService
    {
        /// <summary>
        /// Whether the user's selection is in select-all mode (the ItemId 0 marker) for a list of the given
        /// device type (the type the user's list was last initialised for, see ClearSelection).
        /// </summary>
        public async Task<bool> IsAllSelected(int userId, DeviceType deviceType)
        {
            var selectAll = await _customMapRepository.GetAll()
                .AnyAsync(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId && x.ItemId == 0);
            if (!selectAll)
            {
                return false;
            }

            var listType = await _customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.DeviceInitialisationList && x.PrimaryId == userId)
                .Select(x => (int?)x.ItemId)
                .FirstOrDefaultAsync();
            return listType == null || listType == (int)deviceType;
        }

        /// <summary>
        /// The ids of the user's selection rows without the select-all marker: the selected items, or in
        /// select-all mode the items taken out of it.
        /// </summary>
        public List<int> GetSelectedIds(int userId, DeviceType deviceType)
        {
            return _customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId && x.ItemId != 0)
                .Select(x => x.ItemId)
                .ToList();
        }
    }
}
