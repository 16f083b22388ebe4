/*
 * Contract for a holiday DTO: a name, a start date, an optional end date, and type and flag values
 * held as bytes.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Simplified DTO inteface for views / javascript
    /// </summary>
    public interface IHolidayDto
    {
        public string Name { get; set; }

        public DateTime StartDate { get; set; }

        /// <summary>
        /// Only EndDate is nullable, so StartDate is always present.
        /// </summary>
        public DateTime? EndDate { get; set; }
      
        public byte HolidayTypes { get; set; }
        
        /// <summary>
        /// Both byte values range from 0 to 255.
        /// </summary>
        public byte HolidayFlags { get; set; }
    }
}
