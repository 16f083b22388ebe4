/*
 * Defines the card holder edit payload and the user-defined data entries attached to it.
 * CardHolderEdit implements ICardHolderDto and, beyond the API variant, carries WebPassword,
 * UAGName and Notes.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.Entities.CardHolders.Dtos;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// UserDefinedDataId is kept apart from the entity Id. The value goes in Text, Number or one of
    /// the two dates, and all of these may be null.
    /// </summary>
    public class UserDefinedDataDto : EntityDto
    {
        public string Text { get; set; }

        public int? Number { get; set; }

        public System.DateTime? DateTime1 { get; set; }

        public System.DateTime? DateTime2 { get; set; }

        public int UserDefinedDataId { get; set; }
    }

    public class CardHolderEdit : EntityDto<int?>, ICardHolderDto
    {
        /// <summary>
        /// LastName must be present and 1 to 100 characters long.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string LastName { get; set; }

        [StringLength(100)]
        public string FirstName { get; set; }
        
        [StringLength(254)]
        public string Email { get; set; }
        
        /// <summary>
        /// WebPassword has no fixed length limit; it is checked by the ValidatePasswordIfShort
        /// attribute instead.
        /// </summary>
        [ValidatePasswordIfShort]
        public string WebPassword { get; set; }
        
        public int DepartmentId { get; set; }
        
        [StringLength(32)]
        public string EmployeeId { get; set; }
        
        public virtual PersonType PersonType { get; set; }
        
        public int? UAGId { get; set; }
        
        public bool? UAGLinked { get; set; }

        /// <summary>
        /// Name of the UAG (UAGId), filled when the card holder is read for edit.
        /// </summary>
        public string UAGName { get; set; }
        
        public IList<UserDefinedDataDto> UserDefinedDataDtos { get; set; }

        public string Base64Image { get; set; }

        public string Notes { get; set; }
    }
}
