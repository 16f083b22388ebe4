/*
 * Carries a site's name, location and contact for a create or edit, with each length checked by
 * data annotations.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditSiteDto : EntityDto<Nullable<int>>
    {

		[Required]
		[StringLength(100,MinimumLength = 1)]
		public string Name { get; set; }
		
		/// <summary>
		/// Required is absent, so null passes and only the 255 limit applies.
		/// </summary>
		[StringLength(255)]
		public string Location { get; set; }
		
		[StringLength(1000)]
		public string Contact { get; set; }

    }
}
