/*
 * Holds a device type and its configuration data under one entity id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditControllerConfigDto : EntityDto<int>
    {
        [Required]
        public DeviceType Type { get; set; }

        /// <summary>
        /// This is declared as object, so binding accepts data of any shape here.
        /// </summary>
        public object ConfigData { get; set; }
    }
}
