/*
 * Create-or-edit input for a credential group: a validated name, type, technology code, site code,
 * card offset and notes up to 255 characters.
 */
using Abp.Application.Services.Dto;
using System;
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
        /// int? here but UInt64? in CredGroupForViewDto.
        /// </summary>
        public virtual int? SiteCode { get; set; }
        public virtual int CardOffset { get; set; }
        [StringLength(255)] public string Notes { get; set; }
    }
}
