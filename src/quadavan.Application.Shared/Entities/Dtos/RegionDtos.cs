/*
 * Region transfer shapes for assignment, editing, viewing, occupancy reporting and control.
 * AssignRegionsDto links one id to many regions, while SyncDevicesRegionDto links one region to
 * many devices. UpdateDeviceAssignedsDto pairs a named, noted entity with lists of region ids,
 * site ids and per-device add-or-remove changes. GetRegionForEditDto wraps CreateOrEditRegionDto,
 * and GetRegionForViewDto bundles a RegionDto with assigned regions and devices. RegionControlDto
 * extends RegionDto with statuses and commands, while ApiRegionDto repeats RegionDto's members
 * without inheriting them, so a change to one does not reach the other.
 */
using Abp.Application.Services.Dto;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AssignRegionsDto
    {
        public int Id { get; set; }

        public IList<int> RegionIds { get; set; }
    }

    public class SyncDevicesRegionDto
    {
        public int RegionId { get; set; }

        public IList<int> DeviceIds { get; set; }
    }

    public class CreateOrEditRegionDto : EntityDto<int?>
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only names, and StringLength caps them at
        /// 100 characters.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        
        /// <summary>
        /// This is a length cap only, so null and empty notes pass.
        /// </summary>
        [StringLength(255)]
        public string Notes { get; set; }
        
        /// <summary>
        /// A plain int, so it is 0 when not sent.
        /// </summary>
        public int CopyEntityId { get; set; }
        /// <summary>
        /// Nullable and unvalidated, so null or any int, negatives included, gets through.
        /// </summary>
        public int? CardholdersInRegionLimit { get; set; }
    }

    public class GetRegionForEditDto
    {
        public CreateOrEditRegionDto Region { get; set; }
    }

    public class RegionControllerAssignedCount
    {
        public int ControllerId { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Count and TotalDeviceCount are separate values, and nothing here checks Count against
        /// the total.
        /// </summary>
        public int TotalDeviceCount { get; set; }
    }

    public class RegionAssignedDeviceCountDto
    {
        public IList<RegionControllerAssignedCount> RegionControllerAssigneds { get; set; }
    }

    public class DeviceRegionnUpdateDto
    {
        public int DeviceId { get; set; }
        /// <summary>
        /// A single bool gives the direction, so each entry is one change for one device.
        /// </summary>
        public bool AddOrRemove { get; set; }
    }

    public class UpdateDeviceAssignedsDto : EntityDto<int>
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        /// <summary>
        /// Unlike CreateOrEditRegionDto.Notes, this has no length attribute.
        /// </summary>
        public string Notes { get; set; }
        public IList<int> AssignedRegionIds { get; set; }
        public IList<DeviceRegionnUpdateDto> DeviceRegionnUpdateDtos { get; set; }
        public IList<int> AssignedSiteIds { get; set; }
    }

    public class GetRegionForViewDto
    {
        public RegionDto Region { get; set; }
        public IList<RegionDto> AssignedRegions { get; set; }
        public IList<DeviceDto> AssignedDevices { get; set; }
    }

    public class GetSubRegionsInput : EntityDto
    {
        public string Filter { get; set; }
        public bool IncludeMatchedChildren { get; set; }
        public IList<StatusFilter> StatusFilters { get; set; }
    }

    public class GetAllRegionsInput : GetAllWmsCommonsInput
    {
        public bool IncludeMatchedChildren { get; set; }

        public IList<StatusFilter> StatusFilters { get; set; }

        public string RegionUID { get; set; }
    }

    public class RegionDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public bool HasSubDevice { get; set; }
        public bool Selected { get; set; }
    }

    public class RegionOccupancyDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public int CardholdersInRegion { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// CardholderId and DateTimeEntered are nullable, so a row may carry region data with no
        /// cardholder set.
        /// </summary>
        public DateTime? DateTimeEntered { get; set; }
        public int? CardholderId { get; set; }
        public bool Selected { get; set; }
        public int RegionId { get; set; }
    }

    public class CardholderActivityDetails
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? DateTimeEntered { get; set; }
        /// <summary>
        /// A separate text property next to DateTimeEntered; nothing keeps the two in step.
        /// </summary>
        public string DateTimeEnteredText { get; set; }
    }

    public class RegionOccupancyReportDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public int CardholdersInRegion { get; set; }

        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public List<CardholderActivityDetails> CardholderActivities { get; set; }
    }

    public class RegionControlDto : RegionDto
    {
        public IList<string> Statuses { get; set; }
        public IList<SupportCommandInfo> SupportCommands { get; set; }
        public CommandAction SelectedCommand { get; set; }
        public string RegionUID { get; set; }
    }

    public class ApiRegionDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public bool HasSubDevice { get; set; }
        public bool Selected { get; set; }
    }
}
