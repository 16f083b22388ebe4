/*
 * Shows a timezone in lists with its name, a selection flag and an optional address.
 */
using System;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public partial class TimezoneForViewDto : EntityDto, ITimezoneDto
    {
        public string Name { get; set; }

        public bool Selected { get; set; }
        public Nullable<int> Address { get; set; }
    }
}
