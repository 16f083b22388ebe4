/*
 * Holds the region fields an API caller sends for an edit, checked by data annotations.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ApiEditRegionDto : EntityDto<Nullable<int>>
    {

        /// <summary>
        /// Name must not be null and must be 1 to 100 characters long.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]

        public string Name { get; set; }

        [StringLength(255)]
        public string Notes { get; set; }

        public Nullable<int> CardholdersInRegionLimit { get; set; }


    }
}
