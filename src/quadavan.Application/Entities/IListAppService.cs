/*
 * Declares list-selection operations. They clear a selection for one device type, select all,
 * update the selection from a DTO, and read the selected ids and their count. They also start
 * execution over a list of ids and report how many are in progress.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial interface IListAppService
    {
        Task ClearSelection(DeviceType deviceType);

        Task SelectAll();

        Task UpdateSelection(ListSelectionDto input);

        Task<int> GetInProgressCount();

        Task StartExecute(IList<int> list);

        Task<List<int>> GetSelectedList();

        Task<int> GetSelectedCount();

        Task InitialiseAssignedList(InitListDto initListDto);
    }
}
