using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public abstract partial class quadavanHolidaysTimezonesCommonList
    {
        /// <summary>
        /// Select-all is on for the current list (the 0 marker in the user's selection, see InitRegionFilterAndSelection).
        /// </summary>
        private bool _selectedChangeAll => _allSelected;

        /// <summary>
        /// The state select-all gives every item: the marker means "all selected", the ids beside it are the exceptions.
        /// </summary>
        private bool _selectedChangeAllState => _allSelected;

        /// <summary>
        /// The number of selected items of the last page read (ProcessResponseAsync).
        /// </summary>
        protected int _selectedTotal;

        /// <summary>
        /// A controller as a row of the holiday/time zone controller lists.
        /// </summary>
        private static DeviceDto TranferToListDto(Device device)
        {
            return new DeviceDto
            {
                Id = device.Id,
                ParentId = device.ParentId,
                Type = device.Type,
                Model = device.Model,
                Identity = device.Identity,
                DeviceUid = device.DeviceUid,
                Address = device.Address,
                Name = device.Name,
                RegionId = device.RegionId,
                SiteId = device.SiteId,
                Enabled = device.Enabled
            };
        }
    }
}
