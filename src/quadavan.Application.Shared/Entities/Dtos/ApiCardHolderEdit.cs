/*
 * Carries a card holder's editable fields for create or edit calls, with data-annotation length
 * limits on the text fields; unlike CardHolderEdit it has no WebPassword, UAGName or Notes.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// The key is a nullable int, so Id may be left null.
    /// </summary>
    public class ApiCardHolderEdit : EntityDto<int?>
    {
        /// <summary>
        /// LastName must be present and 1 to 100 characters long; FirstName, Email and EmployeeId
        /// are only capped in length.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string LastName { get; set; }

        [StringLength(100)]
        public string FirstName { get; set; }
        
        [StringLength(254)]
        public string Email { get; set; }
        
        public int DepartmentId { get; set; }
        
        [StringLength(32)]
        public string EmployeeId { get; set; }
        
        public virtual PersonType PersonType { get; set; }
        
        public int? UAGId { get; set; }
        
        public bool? UAGLinked { get; set; }
        
        public IList<UserDefinedDataDto> UserDefinedDataDtos { get; set; }

        public string Base64Image { get; set; }
    }
}
