/*
 * Input for creating or editing a credential group. Name must be present and 1 to 100 characters
 * long, and Notes is capped at 255.
 */
using System;
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditCredGroupDto : EntityDto<int?>
    {
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public ControllerCredentialType Type { get; set; }

        public virtual int Technology { get; set; }

        /// <summary>
        /// SiteCode is a nullable int here, unlike the nullable ulong used in the view DTOs.
        /// </summary>
        public virtual int? SiteCode { get; set; }

        public virtual int CardOffset { get; set; }

        [StringLength(255)]
        public string Notes { get; set; }
    }
}
