/*
 * Site transfer shapes plus device status rows. CreateOrEditSiteDto is the validated edit input.
 * GetSiteForEditOutput pairs it with full DeviceDto rows, while GetSiteForViewDto carries only
 * device ids plus authorized-by and received-by blocks. The Api types repeat chosen members of
 * their counterparts without inheriting them: ApiGetSiteForViewDto drops both sign-off blocks,
 * ApiStatusDto drops StatusColor and ApiDeviceStatusesDto drops the alarm fields. Any new member
 * must therefore be added to each type by hand.
 */
using System;
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditSiteDto : EntityDto<int?>
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only names, and the length is at most 100
        /// characters.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Location and Contact have length caps only, so null and empty values pass.
        /// </summary>
        [StringLength(255)]
        public string Location { get; set; }
        
        [StringLength(1000)]
        public string Contact { get; set; }
    }

    public class GetSiteForEditOutput
    {
        public CreateOrEditSiteDto Site { get; set; }
        public IList<DeviceDto> AssignedDevices { get; set; }
    }

    public class GetSiteForViewDto : EntityDto
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string Contact { get; set; }
        public IList<int> AssignedDeviceIds { get; set; }
        public bool Selected { get; set; }
        public string AuthorizedByOrganization { get; set; }
        public string AuthorizedByName { get; set; }
        public string AuthorizedByTitle { get; set; }
        /// <summary>
        /// Each sign-off block has a bool signature and a nullable date, so a block can be signed
        /// with no date recorded.
        /// </summary>
        public bool AuthorizedBySignature { get; set; }
        public DateTime? AuthorizedByDate { get; set; }
        public string ReceivedByOrganization { get; set; }
        public string ReceivedByName { get; set; }
        public string ReceivedByTitle { get; set; }
        public bool ReceivedBySignature { get; set; }
        public DateTime? ReceivedByDate { get; set; }
    }

    public class ApiGetSiteForViewDto : EntityDto
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string Contact { get; set; }
        public IList<int> AssignedDeviceIds { get; set; }
        public bool Selected { get; set; }
    }

    public class DeviceStatusDto : EntityDto
    {
        public string StatusUid { get; set; }
        public int EventCode { get; set; }
        public string StatusText { get; set; }
    }

    public partial class StatusDto
    {
        public int EventCode { get; set; }

        public int StatusColor { get; set; }
        public string StatusText { get; set; }
    }

    public class ApiStatusDto
    {
        public int EventCode { get; set; }
        public string StatusText { get; set; }
    }

    public class DeviceStatusesDto
    {
        public string DeviceUid { get; set; }
        public string Name { get; set; }
        public short? Model { get; set; }

        public int AlarmPriorityColor { get; set; }
        public int AlarmId { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public IList<StatusDto> Statuses { get; set; }
    }

    public class ApiDeviceStatusesDto
    {
        public string DeviceUid { get; set; }
        public string Name { get; set; }
        public short? Model { get; set; }
        public IList<ApiStatusDto> Statuses { get; set; }
    }
}
