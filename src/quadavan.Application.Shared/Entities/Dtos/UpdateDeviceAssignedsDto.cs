/*
 * Carries a named record's notes together with changes to its region, device and site assignments;
 * DeviceRegionnUpdateDto marks each device with one AddOrRemove flag.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class DeviceRegionnUpdateDto
    {
        public int DeviceId { get; set; }
        public bool AddOrRemove { get; set; }
    }
    /// <summary>
    /// The key is a plain int here, unlike the nullable keys of the CreateOrEdit types.
    /// </summary>
    public class UpdateDeviceAssignedsDto : EntityDto<int>
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        public string Notes { get; set; }
        public IList<int> AssignedRegionIds { get; set; }
        public IList<DeviceRegionnUpdateDto> DeviceRegionnUpdateDtos { get; set; }
        public IList<int> AssignedSiteIds { get; set; }
    }
}
