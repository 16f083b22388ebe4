using Abp.Application.Services.Dto;
using System;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditDeviceDto : EntityDto<int?>
    {
        /// <summary>
        /// Id comes from Param. so it is outside of the strict typed dto structures.
        /// eg. CommandRequest, AddDeviceCommand. so this dto class is an exception on this
        /// </summary>
        public int? ParentId { get; set; }
        /// <summary>
        /// Type is required; Name and Identity must be at least 1 character when given.
        /// </summary>
        [Required]
        public DeviceType Type { get; set; }
        [StringLength(255, MinimumLength = 1)]
        public string Identity { get; set; }
        public int? ParentAddress { get; set; }
        public int? Address { get; set; }
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        public int? RegionId { get; set; }
        public int? SiteId { get; set; }
        public bool? Enabled { get; set; }
        public bool? AutoCreated { get; set; }
        public short? Model { get; set; }
        /// <summary>
        /// ConfigData is an untyped object, so its shape depends on the device type.
        /// </summary>
        public Object ConfigData { get; set; }
    }

    /// <summary>
    /// Updates only the config of an existing controller, identified by Id.
    /// </summary>
    public class CreateOrEditControllerConfigDto : EntityDto<int>
    {
        [Required]
        public DeviceType Type { get; set; }
        public Object ConfigData { get; set; }
    }
}
