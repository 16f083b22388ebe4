/*
 * Routes list requests to assign or unassign handlers by the input's operation type, and leaves
 * the handlers to subclasses. Each public method checks only whether the type equals Assigned, and
 * every other value takes the unassigned path.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Microsoft.AspNetCore.Mvc;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// TView is the row type returned in the paged results of both list queries.
    /// </summary>
    public abstract class quadavanOperationListAppServiceBase<TView> : quadavanCommonListAppServiceBase
    {
        protected quadavanOperationListAppServiceBase(IListAppService listAppService, IRepository<CustomMap> customMapRepository) : base(listAppService, customMapRepository)
        {

        }
        public Task<bool> ApplySelectedList(ApplyListInput input)
        {
            // Any operation type other than Assigned unassigns, and Id and DeviceType are passed
            // on unchanged.
            if (input.ListOperationType != ListOperationType.Assigned) return UnassignSelectedItems(input.Id, input.DeviceType);

            return AssignSelectedItems(input.Id, input.DeviceType);
        }

        [HttpPost]
        public Task<PagedResultDto<TView>> GetOperationList(ListOperationInput input)
        {
            // The whole input goes to the subclass query, so its paging and filter fields reach
            // that query as given.
            if (input.ListOperationType != ListOperationType.Assigned) return GetUnassignedList(input);

            return GetAssignedList(input);
        }

        [HttpPost]
        public Task<int> SelectAllOperationList(ListOperationInput input)
        {
            // Returns the integer result of whichever select-all branch is chosen.
            if (input.ListOperationType != ListOperationType.Assigned) return SelectAllUnassigned(input);

            return SelectAllAssigned(input);
        }
        protected abstract Task<bool> UnassignSelectedItems(int id, DeviceType deviceType);
        protected abstract Task<bool> AssignSelectedItems(int id, DeviceType deviceType);
        protected abstract Task<PagedResultDto<TView>> GetAssignedList(ListCommonInput input);
        protected abstract Task<PagedResultDto<TView>> GetUnassignedList(ListCommonInput input);
        /// <summary>
        /// Both base versions throw, so select-all works only where a subclass overrides them.
        /// </summary>
        protected virtual Task<int> SelectAllAssigned(ListCommonInput input)
        {
            throw new System.NotFiniteNumberException();
        }
        protected virtual Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            throw new System.NotFiniteNumberException();
        }
    }
}
