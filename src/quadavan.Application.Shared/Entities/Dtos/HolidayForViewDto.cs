/*
 * Shows a holiday in lists with its name, date range, two byte settings, a selection flag and an
 * optional address.
 */
using System;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class HolidayForViewDto : EntityDto, IHolidayDto
    {
        public string Name { get; set; }

        public DateTime StartDate { get; set; }

        /// <summary>
        /// A null end date is allowed, as in CreateOrEditHolidayDto.
        /// </summary>
        public Nullable<DateTime> EndDate { get; set; }

        public byte HolidayTypes { get; set; }

        public byte HolidayFlags { get; set; }

        public bool Selected { get; set; }
        public Nullable<int> Address { get; set; }




    }
}
