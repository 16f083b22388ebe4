/*
 * Editable cardholder record with a nullable id. Validation attributes bound the lengths of the
 * names, email and employee id, and WebPassword goes through ValidatePasswordIfShort.
 */
using Abp.Application.Services.Dto;
using Castle.Core.Internal;
using quadavan.Entities.CardHolders.Dtos;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class CardHolderEdit : EntityDto<int?>, ICardHolderDto
    {
        /// <summary>
        /// Surname
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 1)]
        public string LastName { get; set; }

        /// <summary>
        /// Givenname
        /// </summary>
        [StringLength(100)]
        public string FirstName { get; set; }

        [StringLength(254)]
        public string Email { get; set; }

        /// <summary>
        /// A password of 1 to 30 characters must match the pattern, which also needs at least 8, so
        /// a five-character one fails; an empty one, or one of 31 or more characters, passes.
        /// </summary>
        [ValidatePasswordIfShort]
        public string WebPassword { get; set; }

        public int DepartmentId { get; set; }

        [StringLength(32)]
        public string EmployeeId { get; set; }

        /// <summary>
        /// Declared virtual, so a subclass can override this property.
        /// </summary>
        public virtual PersonType PersonType { get; set; }
        public int? UAGId { get; set; }
        public bool? UAGLinked { get; set; }

        public IList<UserDefinedDataDto> UserDefinedDataDtos { get; set; }

        public string Base64Image { get; set; }

        public string Notes { get; set; }
    }
}
