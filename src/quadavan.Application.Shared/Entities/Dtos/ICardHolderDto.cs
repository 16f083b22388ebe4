/*
 * Contract for a cardholder DTO whose data-annotation attributes let model validation require
 * LastName and check that Email is an address.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace quadavan.Entities.Dtos
{
    public interface ICardHolderDto
    {
        [Required]
        public string LastName { get; set; }

        public string FirstName { get; set; }

        [EmailAddress]
        public string Email { get; set; }

        public string WebPassword { get; set; }

        public int DepartmentId { get; set; }

        public string EmployeeId { get; set; }

        /// <summary>
        /// DefaultValue only describes the default to serializers and tools and does not set the
        /// property, so an unset PersonType still reads as the enum's zero value.
        /// </summary>
        [DefaultValue(PersonType.Cardholder)]
        public PersonType PersonType { get; set; }

        public int? UAGId { get; set; }

        public string Base64Image { get; set; }
    }
}
