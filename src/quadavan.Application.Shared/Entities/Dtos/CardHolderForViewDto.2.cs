/*
 * Cardholder list row carrying most of CardHolderEdit's fields without its validation attributes,
 * plus a department name, a region id and a selection flag.
 */
using Abp.Application.Services.Dto;
using Castle.Core.Internal;
using quadavan.ServiceCore.Shared;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class CardHolderForViewDto : EntityDto, ICardHolderDto
    {
        /// <summary>
        /// Surname
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Givenname
        /// </summary>
        public string FirstName { get; set; }

        public string Email { get; set; }

        public string WebPassword { get; set; }

        public int DepartmentId { get; set; }

        /// <summary>
        /// Display name shown alongside DepartmentId.
        /// </summary>
        public string DepartmentName { get; set; }

        public string EmployeeId { get; set; }

        public virtual PersonType PersonType { get; set; }
        public int? UAGId { get; set; }
        public string Base64Image { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// Nullable, so a cardholder row may have no region.
        /// </summary>
        public int? RegionId { get; set; }
        public bool Selected { get; set; }
    }
}
