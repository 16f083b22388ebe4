/*
 * Carries a relay's controller, optional address, name, event number, optional timezone and two
 * behavior flags for a create or edit.
 */
using quadavan.ServiceCore.Shared;
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditRelayDto : EntityDto<Nullable<int>>, IRelayDto
    {

		public int ControllerId { get; set; }
		
		public Nullable<int> Address { get; set; }
		
		
		[StringLength(100,MinimumLength = 1)]
		public string Name { get; set; }
		
		public int EventNo { get; set; }
		
		/// <summary>
		/// Null means no timezone number is set.
		/// </summary>
		public Nullable<int> TimezoneNo { get; set; }
		
		public bool InactiveDuringTimezone { get; set; }
		
		public bool Inverted { get; set; }
		

    }
}
