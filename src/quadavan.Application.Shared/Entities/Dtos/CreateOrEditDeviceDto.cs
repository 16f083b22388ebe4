/*
 * Carries the editable fields of a device under a nullable id. These include parent, address,
 * location and camera links, display-only names, a copy source, and configuration data with a flag
 * to skip updating it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditDeviceDto : EntityDto<int?>
    {
        public int? ParentId { get; set; }

        [Required]
        public DeviceType Type { get; set; }

        /// <summary>
        /// When a value is given it must be 1 to 255 characters long. A null value passes, because
        /// StringLength checks only non-null values.
        /// </summary>
        [StringLength(255, MinimumLength = 1)]
        public string Identity { get; set; }

        public int? ParentAddress { get; set; }

        public int? Address { get; set; }

        /// <summary>
        /// The same rule applies: 1 to 100 characters when given, and null is accepted.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }

        public int? RegionId { get; set; }

        public int? SiteId { get; set; }

        public bool? Enabled { get; set; }

        public bool? AutoCreated { get; set; }

        public short? Model { get; set; }

        /// <summary>
        /// This is a plain int, so it is 0 when the request leaves it out.
        /// </summary>
        public int CopyEntityId { get; set; }

        public int? Camera1 { get; set; }

        public int? Camera2 { get; set; }

        public string TypeText { get; set; }

        public string ParentName { get; set; }

        public string Camera1Name { get; set; }

        public string Camera2Name { get; set; }

        /// <summary>
        /// This flag travels next to ConfigData so that an edit can carry other fields without
        /// replacing the stored configuration.
        /// </summary>
        public bool SkipConfigDataUpdate { get; set; }

        public object ConfigData { get; set; }
    }
}
