using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// The notes below set the priority order: InheritUagFromDepartment first, then
    /// SyncDepartmentUag, then DepartmentId and UAGId. The region ids are nullable, so one request
    /// can carry any mix of department, UAG and region changes.
    /// </summary>
    public class BulkEditCardHoldersDto
    {
        /// <summary>
        /// Set all card holders in this collection to this department value.
        /// </summary>
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Set all card holders in this collection to this UAG value.
        /// </summary>
        public int? UAGId { get; set; }

        /// <summary>
        /// Add all card holders in this collection to this region's authorised list.
        /// </summary>
        public int? AssignRegionId { get; set; }

        /// <summary>
        /// Removes all card holders in this collection from this region's authorised list.
        /// </summary>
        public int? UnassignRegionId { get; set; }

        /// <summary>
        /// Syncs the UAG on all the selected card holders to the UAG allocated for their
        /// department. 
        /// "DepartmentId" and "UAGId" are ignored.
        /// </summary>
        public bool SyncDepartmentUag { get; set; }

        /// <summary>
        /// Sets the UAG on all the selected card holders to "inherit" their department's
        /// UAG. 
        /// "DepartmentId", "UAGId" and "SyncDepartmentUag" are ignored.
        /// </summary>
        public bool InheritUagFromDepartment { get; set; }
    }
}
