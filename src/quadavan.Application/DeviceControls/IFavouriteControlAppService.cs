/*
 * Contract for the older control screen's favourites: saving one, reading one by id for display,
 * and running a list of device actions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using quadavan.Entities.Dtos;

namespace quadavan.DeviceControls
{
    /// <summary>
    /// The favourites of the older control screen (FavouriteControlAppService).
    /// </summary>
    public interface IFavouriteControlAppService : IApplicationService
    {
        Task<int> CreateOrEdit(CreateOrEditFavouriteOldDto input);

        Task<FavouriteForViewOldDto> GetControlFavouriteForView(int id);

        /// <summary>
        /// Returns a single bool for the whole list of actions, not one result per action.
        /// </summary>
        Task<bool> ExecuteDeviceAction(IList<DeviceActionType> deviceActionTypes);
    }
}
