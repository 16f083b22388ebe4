using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Authorization;
using quadavan.Entities.Common;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// Abstract base class for list application services that support operations (assign/unassign).
    /// </summary>
    /// <typeparam name="TView">The view model type used for displaying list items in the grid</typeparam>
    public abstract partial class quadavanOperationListAppServiceBase<TView> : quadavanCommonListAppServiceBase
    {
        #region Protected Fields

        /// <summary>
        /// Derived services fill both lists before calling PrepareIngreeEgressDevicesQuery, which
        /// reads them without a null check.
        /// </summary>
        protected List<DeviceType> _matchedIngressEgressDeviceTypes;
        protected List<DeviceType> _matchedIngressEgressDeviceTypesByTextFilter;

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Performs the backend operation to unassign selected items from the entity.
        /// </summary>
        /// <param name="id">The primary key of the entity to modify</param>
        /// <param name="deviceType">The device type of items to unassign</param>
        /// <returns>Task indicating success or failure of the operation</returns>
        protected abstract Task<bool> UnassignSelectedItems(int id, DeviceType deviceType);

        /// <summary>
        /// Performs the backend operation to assign selected items to the entity.
        /// </summary>
        /// <param name="id">The primary key of the entity to modify</param>
        /// <param name="deviceType">The device type of items to assign</param>
        /// <returns>Task indicating success or failure of the operation</returns>
        protected abstract Task<bool> AssignSelectedItems(int id, DeviceType deviceType);

        /// <summary>
        /// Gets the paginated list of items that are CURRONTLY ASSIGNED to the entity.
        /// Returns only assigned items with navigation properties mapped to display fields.
        /// </summary>
        /// <param name="input">Input parameters including the entity Id and optional filter conditions</param>
        /// <returns>Paginated result containing assigned view models</returns>
        protected abstract Task<PagedResultDto<TView>> GetAssignedList(ListCommonInput input);

        /// <summary>
        /// Gets the paginated list of items that are NOT CURRONTLY ASSIGNED to the entity.
        /// Returns only unassigned items with navigation properties mapped to display fields.
        /// </summary>
        /// <param name="input">Input parameters including the entity Id and optional filter conditions</param>
        /// <returns>Paginated result containing unassigned view models</returns>
        protected abstract Task<PagedResultDto<TView>> GetUnassignedList(ListCommonInput input);

        #endregion

        protected quadavanOperationListAppServiceBase(IListAppService listAppService, IRepository<CustomMap> customMapRepository)
            : base(listAppService, customMapRepository)
        {
        }

        #region Protected Helper Methods

        /// <summary>
        /// Filters ingress/egress devices by name/location/IP/model and accessible site IDs.
        /// </summary>
        protected async Task<IQueryable<Device>> PrepareIngreeEgressDevicesQuery(ListCommonInput input)
        {
            // A null or blank filter skips both text filters below, so only the site restriction
            // applies. The fields and the trimmed filter are lower-cased for comparison.
            var filter = input.Filter?.Trim().ToLower();
            // Both lists must be set before this runs, or reading Count throws. With a
            // text-matched type list, a device matches by name whether or not its type is matched
            // (devices have no subtype here). IP address and model number are checked in every case.
            var query = (await GetAccessibleDevices(input.DeviceType))
                .WhereIf(_matchedIngressEgressDeviceTypesByTextFilter.Count > 0 && !filter.IsNullOrWhiteSpace(),
                        x => (_matchedIngressEgressDeviceTypesByTextFilter.Contains(x.Type) && x.Name.ToLower().Contains(filter))
                            || (!_matchedIngressEgressDeviceTypesByTextFilter.Contains(x.Type) && x.Name.ToLower().Contains(filter))
                            || (x.IPAddress != null && x.IPAddress.Contains(filter))
                            || (x.Model != null && x.Model.ToString().Contains(filter)))
                .WhereIf(input.Id != 0 && _matchedIngressEgressDeviceTypesByTextFilter.Count == 0 && !filter.IsNullOrWhiteSpace(),
                        x => (_matchedIngressEgressDeviceTypes.Contains(x.Type) && x.Name.ToLower().Contains(filter))
                            || (x.IPAddress != null && x.IPAddress.Contains(filter))
                            || (x.Model != null && x.Model.ToString().Contains(filter)))
                .WhereIf(CheckAccessibleSitesCount > 0, x => AccessibleSiteIds.Contains(x.SiteId));
            // The query is deferred. Nothing runs against the database until the caller enumerates
            // it, so the text filters and the site filter are all applied in one query.
            return query;
        }

        #endregion

        /// <summary>
        /// Main dispatcher method that routes to assign or unassign operations based on input.
        /// </summary>
        /// <param name="input">Input containing the target entity Id, operation type, and items to process</param>
        /// <returns>Task indicating whether the operation completed successfully</returns>
        public Task<bool> ApplySelectedList(Common.ApplyListInput input)
        {
            // Route to appropriate method based on operation type
            return input.ListOperationType != Common.ListOperationType.Assign
                ? UnassignSelectedItems(input.Id, input.DeviceType)
                : AssignSelectedItems(input.Id, input.DeviceType);
        }

        /// <summary>
        /// Primary list retrieval method that routes to assigned or unassigned list based on operation type.
        /// This is the main entry point for fetching list data with pagination support.
        /// </summary>
        /// <param name="input">Input containing the entity Id and list operation type</param>
        /// <returns>Paginated list of view models matching the specified operation type</returns>
        [HttpPost]
        public Task<PagedResultDto<TView>> GetOperationList(Common.ListOperationInput input)
        {
            // Route to appropriate method based on what user wants to see
            return input.ListOperationType != Common.ListOperationType.Assign
                ? GetUnassignedList(input)
                : GetAssignedList(input);
        }

        #region Select All Methods

        /// <summary>
        /// Routes select-all to the assigned or unassigned side based on the operation type.
        /// </summary>
        /// <param name="input">Input containing the entity Id, search filter, and operation type</param>
        [HttpPost]
        public Task<int> SelectAllOperationList(Common.ListOperationInput input)
        {
            // Any value other than Assign, not only an explicit unassign value, goes to the
            // unassigned side, the same way as in ApplySelectedList and GetOperationList.
            if (input.ListOperationType != Common.ListOperationType.Assign)
            {
                return SelectAllUnassigned(input);
            }

            return SelectAllAssigned(input);
        }

        /// <summary>
        /// Hook: select-all IDs for the assigned side.
        /// </summary>
        protected virtual Task<int> SelectAllAssigned(Common.ListCommonInput input)
        {
            // The base has no select-all for either side, so a service that exposes
            // SelectAllOperationList must override the side it uses.
            throw new NotFiniteNumberException();
        }

        /// <summary>
        /// Hook: select-all IDs for the unassigned side.
        /// </summary>
        protected virtual Task<int> SelectAllUnassigned(Common.ListCommonInput input)
        {
            throw new NotFiniteNumberException();
        }

        #endregion

        /// <summary>
        /// Copies the controller's SiteId to its child devices, clearing each child's device cache, then saves.
        /// </summary>
        protected static async Task UpdateSiteForChildrenBackground(Device controller, quadavanDbContext db)
        {
            // Only direct children are updated. Devices whose parent is one of these children keep
            // their own SiteId.
            var children = await db.Devices.Where(x => x.ParentId == controller.Id).ToListAsync();
            foreach (var child in children)
            {
                if (child.DeviceUid != null)
                {
                    // The cache is cleared before the new site is saved. If saving fails, caches
                    // are already cleared while the sites stay unchanged.
                    await EventServiceClient.ClearDeviceCacheAsync(child.DeviceUid, 0);
                }
                child.SiteId = controller.SiteId;
            }
            // One save covers all children, so their site changes are written together or not at
            // all.
            await db.SaveChangesAsync();
        }
    }
}
