/*
 * Carries a holiday's name, optional address, panel and region, date range and two byte-wide
 * settings for a create or edit.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditHolidayDto : EntityDto<Nullable<int>>, IHolidayDto
    {

		[StringLength(255,MinimumLength = 1)]
		public string Name { get; set; }
		
		public Nullable<int> Address { get; set; }
		
		public Nullable<int> PanelId { get; set; }
		
		public Nullable<int> RegionId { get; set; }
		
		public DateTime StartDate { get; set; }
		
		public Nullable<DateTime> EndDate { get; set; }
		
		public byte HolidayTypes { get; set; }
		
		public byte HolidayFlags { get; set; }

        /// <summary>
        /// Defaults to 0 when a caller omits it.
        /// </summary>
        public int CopyEntityId { get; set; }


    }
}
