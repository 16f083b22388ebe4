/*
 * Renames a device by id and carries its region changes as ModifyRegionDto entries.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ModifyDeviceInfoDto 
    {
        public int DeviceId { get; set; }
        
        public string Name { get; set; }

        /// <summary>
        /// This is virtual, so a derived class can override the property.
        /// </summary>
        public virtual IList<ModifyRegionDto> ModifyRegionDtos { get; set; }
    }
}
