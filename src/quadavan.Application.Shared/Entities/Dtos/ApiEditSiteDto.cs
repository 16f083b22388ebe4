/*
 * Holds the site fields an API caller sends, checked by data annotations; unlike
 * CreateOrEditSiteDto it carries no Contact.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ApiEditSiteDto : EntityDto<Nullable<int>>
    {

        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        [StringLength(255)]
        public string Location { get; set; }

    }
}
