using System.Linq;
using System.Threading.Tasks;
using Abp.Extensions;
using Abp.Linq.Extensions;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public abstract partial class quadavanHolidaysTimezonesCommonList
    {
        /// <summary>
        /// The holidays or time zones (devices of _deviceType with their config) whose name holds the filter,
        /// each marked selected by the user's list selection (in select-all mode the ids held are the ones taken
        /// out); OnlySelected keeps the selected ones. Unless allRegions, only those of the operator's regions
        /// (or of no region) are listed, as the controller usage lists do.
        /// </summary>
        protected async Task<IQueryable<UmsDeviceConfigCommon>> GetAllQuery(GetAllWmsCommonsInput input, bool allRegions)
        {
            var selected = await _listAppService.GetSelectedList();
            var allSelected = selected.Contains(0);
            var userInfo = await _servicePermissionManager.GetUserLoginPermissionAsync(GetCurrentUser().Id);
            var fullAccess = allRegions || userInfo.FullAccess;
            var regionIds = userInfo.RegionIds.ToList();

            var query = from dev in _deviceRepository.GetAll()
                        join cfg in _deviceConfigRepository.GetAll() on dev.Id equals cfg.DeviceId
                        where dev.Type == _deviceType
                              && (fullAccess || dev.RegionId == null || regionIds.Contains(dev.RegionId.Value))
                        select new UmsDeviceConfigCommon
                        {
                            Id = dev.Id,
                            Name = dev.Name,
                            ControllerId = dev.ParentId,
                            Address = dev.Address,
                            DeviceType = dev.Type,
                            RegionId = dev.RegionId,
                            ConfigData = cfg.ConfigData,
                            Selected = allSelected != selected.Contains(dev.Id)
                        };

            return query
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter))
                .WhereIf(input.OnlySelected, x => x.Selected);
        }
    }
}
