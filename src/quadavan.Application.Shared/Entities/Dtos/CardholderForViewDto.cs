/*
 * Holds a card holder as plain settable properties for display and lists, with no logic. Unlike
 * CardHolderEdit, it carries no validation attributes, so the caller fills and checks the values.
 */
using Abp.Application.Services.Dto;
using System;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// View shape with extras that CardHolderEdit lacks (DepartmentName, Selected,
    /// CustomFieldsInfo, LastModified). Both implement ICardHolderDto.
    /// </summary>
    public partial class CardHolderForViewDto : EntityDto, ICardHolderDto
    {
        public string LastName { get; set; }

        public string FirstName { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Unlike the edit shape, this property has no password validation attribute.
        /// </summary>
        public string WebPassword { get; set; }

        public int DepartmentId { get; set; }

        public string DepartmentName { get; set; }
        
        public string EmployeeId { get; set; }
        
        public virtual PersonType PersonType { get; set; }

        public int? UAGId { get; set; }

        public string Base64Image { get; set; }

        public string Notes { get; set; }

        public int? RegionId { get; set; }

        /// <summary>
        /// Defaults to false until a caller sets it.
        /// </summary>
        public bool Selected { get; set; }

        public string CustomFieldsInfo { get; set; }

        public DateTime? LastModified { get; set; }

        public string EmployeeNumber { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// A nullable bool, so null is a third state beside true and false.
        /// </summary>
        public bool? InactivityExempted { get; set; }
    }
}
