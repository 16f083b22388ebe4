/*
 * Carries a region's name, notes, copy source key and optional cardholder limit for a create or
 * edit.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditRegionDto : EntityDto<Nullable<int>>
    {

		[Required]
		[StringLength(100,MinimumLength = 1)]

		public string Name { get; set; }
		
		[StringLength(255)]
		public string Notes { get; set; }

        public int CopyEntityId { get; set; }
        /// <summary>
        /// This one is nullable, unlike the int CopyEntityId, which is 0 when omitted.
        /// </summary>
        public Nullable<int> CardholdersInRegionLimit { get; set; }


    }
}
