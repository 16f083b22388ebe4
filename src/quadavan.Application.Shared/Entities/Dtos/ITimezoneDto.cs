/*
 * Contract for a timezone DTO whose name validation takes its length limits and error messages
 * from TimezoneConsts.
 */
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public interface ITimezoneDto
    {
        /// <summary>
        /// Required rejects a null or empty name before the length checks apply.
        /// </summary>
        [Required]
        [MaxLength(TimezoneConsts.MaxNameLength, ErrorMessage = TimezoneConsts.NameMaxLengthError)]
        [MinLength(TimezoneConsts.MinNameLength, ErrorMessage = TimezoneConsts.NameMinLengthError)]
        public string Name { get; set; }
    }
}
