/*
 * Carries an event category's text and priority, with its list of per-event settings, for a create
 * or edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditEventCatDto : EntityDto<Nullable<int>>
    {

		/// <summary>
		/// Required rejects a null or empty text.
		/// </summary>
		[Required]
		public string EventText { get; set; }

		public int Priority { get; set; }

        public virtual IList<EventCatDto> EventCatDtos { get; set; }



	}
}
