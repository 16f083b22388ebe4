/*
 * Carries a floor group's controller, optional address, name and assigned floors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditFloorGroupDto : EntityDto<Nullable<int>>
    {

		public int ControllerId { get; set; }
		
		public Nullable<int> Address { get; set; }
		
		
		/// <summary>
		/// A null name passes because Required is absent; an empty name fails MinimumLength 1.
		/// </summary>
		[StringLength(100,MinimumLength = 1)]
		public string Name { get; set; }

		public IList<AssignedItemTimzone> AssignedFloors { get; set; }

	}
}
