/*
 * Timezone edit shapes. TimezoneForEditDto carries a name, a region and a segment list, and
 * CreateOrEditTimezoneDto adds panel, address and copy fields. ControllerTimezonesForEditDto has
 * the same shape as ControllerHolidaysForEditDto but is a separate class.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class TimezoneForEditDto : EntityDto<int?>, ITimezoneDto
    {
        /// <summary>
        /// Not Required, so null passes, while an empty string fails the minimum of one character.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        public int? RegionId { get; set; }

        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public IList<TimezoneSegment> Segments { get; set; }
    }

    public class CreateOrEditTimezoneDto : TimezoneForEditDto
    {
        public int? PanelId { get; set; }
        public int? Address { get; set; }

        public int CopyEntityId { get; set; }
    }

    public class ControllerTimezonesForEditDto : ControllerDevicesForEditDto
    {
        public int? Address { get; set; }
        public DbActionType DbActionType { get; set; }
    }
}
