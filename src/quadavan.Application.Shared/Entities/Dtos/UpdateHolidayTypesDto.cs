/*
 * A batch of holiday types, each with an address, a name and an optional device id.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class HolidayTypeDto
    {
        /// <summary>
        /// This is nullable, so an entry may be tied to no device.
        /// </summary>
        public int? DeviceId { get; set; }

        public int Address { get; set; }

        public string Name { get; set; }
    }

    public class UpdateHolidayTypesDto
    {
        /// <summary>
        /// This is virtual, so a derived class can override it.
        /// </summary>
        public virtual IList<HolidayTypeDto> HolidayTypeDtos { get; set; }
    }
}
